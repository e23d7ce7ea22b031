/*
 * Centres an element horizontally by setting its left margin to half the width left over in its
 * container; any unset binding gives zero margin.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace ZalreLia.ResourceDictionaries
{
    public class MultiMarginConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Any(v => v == DependencyProperty.UnsetValue))
                return new Thickness(0, 0, 0, 0);

            var containerWidth = (double)values[0];
            var elementWidth = (double)values[1];
            // Example: container 500 and element 300 give a left margin of 100; a wider element
            // gives a negative margin.
            return new Thickness((containerWidth - elementWidth) / 2, 0, 0, 0);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
