/*
 * Returns "Wrap" for a double width above 200 and "NoWrap" otherwise, including exactly 200 and
 * non-double values such as null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ZalreLia.ResourceDictionaries
{
    public class TextBlockWrapDeterment : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is double width && width > 200 ? "Wrap" : "NoWrap";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
