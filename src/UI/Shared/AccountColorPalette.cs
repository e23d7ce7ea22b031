/*
 * Chooses the caption brush for a speaker account. A blank account code uses the panel's text
 * brush. Otherwise the brush takes the account's manual colour when automatic mode is off and a
 * manual colour exists, and the automatic colour in every other case. Automatic colours come from
 * a 15-entry palette tuned to the background setting.
 */
using System.Windows.Media;
using ZalreLia.Models;

namespace ZalreLia.UI.Shared;

internal static class AccountColorPalette
{
    internal static Brush GetAccountBrush(string? accountCode, StreammingPanelProperties appearance)
    {
        if (string.IsNullOrWhiteSpace(accountCode)) return appearance.TextBrush;
        var settings = AppContext.Settings;
        var preferences = settings.AccountColors ??= new();
        var automatic = preferences.GetAutomaticColor(accountCode, index => CreateInitialColor(index, appearance.AllowBgDarkColor));
        var color = !preferences.IsAutomatic && preferences.TryGetColor(accountCode, out var manual)
            ? manual
            : automatic;
        var brush = new SolidColorBrush(color);
        // Freezing makes the brush immutable, so it can be shared.
        brush.Freeze();
        return brush;
    }

    internal static void ReassignAutomaticColors()
    {
        var settings = AppContext.Settings;
        var preferences = settings.AccountColors ??= new();
        bool darkBackground = AppContext.Settings.StreammingPanelProperties.AllowBgDarkColor;
        preferences.ReassignAutomaticColors(index => CreateInitialColor(index, darkBackground));
    }

    private static Color CreateInitialColor(int index, bool darkBackground)
    {
        // The palette repeats every 15 indexes. Hue is 360 - (index + 1) * 25, so index 0 gives
        // 335 and index 13 gives 10. A dark background lowers saturation to 0.7, while a light one
        // keeps full saturation and scales each channel to 70%.
        index %= 15;
        if (index == 14)
            return darkBackground ? Colors.White : Colors.Black;

        var rgb = ColorHelper.HSVToRGB(new(360 - (index + 1) * 25, darkBackground ? 0.7 : 1, 1));
        double adjustment = darkBackground ? 1 : 0.7;
        return Color.FromRgb((byte)(rgb.R * adjustment), (byte)(rgb.G * adjustment), (byte)(rgb.B * adjustment));
    }
}
