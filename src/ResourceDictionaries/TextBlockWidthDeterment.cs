/*
 * Maps the wrapping value "Wrap" to a width of 200 and passes any other value through unchanged;
 * this mirrors TextBlockWrapDeterment, which returns "Wrap" above 200.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ZalreLia.ResourceDictionaries
{
    public class TextBlockWidthDeterment : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is string wrapping && wrapping.Equals("Wrap") ? 200 : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
