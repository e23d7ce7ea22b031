/*
 * The board clock: the time in large digits with the date below it. Update draws one moment in
 * the chosen formats (Hhmm is the 12-hour "hh:mm", TwentyFourHour the 24-hour "HH:mm"; the date
 * is left out for None and written the Japanese way for Japanese). The settings page draws a fixed
 * sample moment with it, and the board background places it over the board while asleep.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalreLia.Models;

namespace ZalreLia.UI.Shared.Controls;

public sealed class BoardClockView : StackPanel
{
    private static readonly CultureInfo Japanese = CultureInfo.GetCultureInfo("ja-JP");
    private readonly TextBlock time = new() { FontSize = 96, HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock date = new() { FontSize = 32, HorizontalAlignment = HorizontalAlignment.Center };

    public BoardClockView()
    {
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        Children.Add(time);
        Children.Add(date);
    }

    public void SetFontFamily(string fontFamily)
    {
        var family = new FontFamily(string.IsNullOrWhiteSpace(fontFamily) ? BoardBackgroundSettings.DefaultClockFontFamily : fontFamily);
        time.FontFamily = family;
        date.FontFamily = family;
    }

    public void SetForeground(Brush foreground)
    {
        time.Foreground = foreground;
        date.Foreground = foreground;
    }

    public void Update(DateTime now, BoardClockTimeFormat timeFormat, BoardClockDateFormat dateFormat)
    {
        time.Text = now.ToString(timeFormat == BoardClockTimeFormat.TwentyFourHour ? "HH:mm" : "hh:mm", CultureInfo.InvariantCulture);
        date.Text = dateFormat == BoardClockDateFormat.Japanese ? now.ToString("yyyy年M月d日(ddd)", Japanese) : string.Empty;
        date.Visibility = dateFormat == BoardClockDateFormat.None ? Visibility.Collapsed : Visibility.Visible;
    }
}
