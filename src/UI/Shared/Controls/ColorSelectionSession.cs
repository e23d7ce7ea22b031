/*
 * Tracks one open color-picking session: Begin records the starting color as both original and
 * preview, SetPreview changes only the preview while the session is open, and Complete closes it,
 * returning the preview on accept or the original on cancel. Static helpers convert between a
 * Color and #AARRGGBB hex text.
 */
using System.Globalization;
using System.Windows.Media;

namespace ZalreLia.UI.Shared.Controls;

internal sealed class ColorSelectionSession
{
    internal bool IsActive { get; private set; }
    internal Color? Original { get; private set; }
    internal Color? Preview { get; private set; }

    internal void Begin(Color? color)
    {
        IsActive = true;
        Rebase(color);
    }

    /// <summary>
    /// Resets both values without touching IsActive, so it works whether or not a session is open.
    /// </summary>
    internal void Rebase(Color? color)
    {
        Original = color;
        Preview = color;
    }

    internal void SetPreview(Color color)
    {
        if (!IsActive)
            throw new InvalidOperationException("Color selection is not open.");
        Preview = color;
    }

    internal Color? Complete(bool accept)
    {
        if (!IsActive)
            throw new InvalidOperationException("Color selection is not open.");
        IsActive = false;
        return accept ? Preview : Original;
    }

    internal static string Format(Color? color)
        => color is { } value
            ? string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}{3:X2}",
                value.A, value.R, value.G, value.B)
            : "";

    /// <summary>
    /// Accepts surrounding whitespace and an optional leading #. Six digits mean opaque RRGGBB and
    /// eight mean AARRGGBB, so "#80FF0000" gives A=0x80, R=0xFF, G=0, B=0.
    /// </summary>
    internal static bool TryParseHex(string? text, out Color color)
    {
        color = default;
        if (text is null) return false;
        var hex = text.Trim();
        if (hex.StartsWith("#", StringComparison.Ordinal))
            hex = hex[1..];
        if (hex.Length is not 6 and not 8 ||
            !uint.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
            return false;
        // For six digits, value >> 24 is always zero, so alpha is set to 255 instead.
        color = Color.FromArgb(hex.Length == 6 ? (byte)255 : (byte)(value >> 24),
            (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        return true;
    }
}
