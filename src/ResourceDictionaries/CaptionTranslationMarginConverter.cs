/*
 * Multi-binding converter for the gap between a caption and its translation: 20% of the larger of
 * two extents, capped at a maximum and never negative. The gap goes on the right when side by side
 * and on top otherwise.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ZalreLia.ResourceDictionaries
{
    public sealed class CaptionTranslationMarginConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // All seven values must be present and valid, both texts non-blank and the element
            // visible; anything else, including NaN or infinite sizes, gives zero margin. Example:
            // extents 300 and 150 with a maximum of 40 give min(40, 60) = 40.
            if (values.Length >= 7
                && values[0] is double firstExtent
                && values[1] is double secondExtent
                && values[2] is double maxMargin
                && values[3] is string captionText && !string.IsNullOrWhiteSpace(captionText)
                && values[4] is string translationText && !string.IsNullOrWhiteSpace(translationText)
                && values[5] is Visibility visibility && visibility == Visibility.Visible
                && double.IsFinite(firstExtent) && double.IsFinite(secondExtent) && double.IsFinite(maxMargin))
            {
                var margin = Math.Max(0, Math.Min(maxMargin, Math.Max(firstExtent, secondExtent) * 0.2));
                return values[6] is bool isSideBySide && isSideBySide
                    ? new Thickness(0, 0, margin, 0)
                    : new Thickness(0, margin, 0, 0);
            }

            return new Thickness(0);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
