/*
 * Validates color text and rewrites it in one canonical hex form.
 */
using System;

namespace ZalreLia.Speech.AlternativeText;

// Normalization of the per-line color.
public static class ScriptLineColor
{
    // Normalizes a color to canonical uppercase "#AARRGGBB" (six-digit input
    // gets an opaque "FF" alpha). Returns true and sets `normalized` to null
    // when the input is empty/absent (no color); returns false when the input
    // is not a valid color.
    public static bool TryNormalize(string? color, out string? normalized)
    {
        normalized = null;
        if (string.IsNullOrEmpty(color))
            return true;

        var hex = color.StartsWith("#", StringComparison.Ordinal) ? color[1..] : color;
        if (hex.Length != 6 && hex.Length != 8)
            return false;
        foreach (var c in hex)
            if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F')))
                return false;

        // For example, "#a1b2c3" gives "#FFA1B2C3" and "80ff0000" gives "#80FF0000". A lone "#"
        // fails because its hex part is empty.
        normalized = "#" + (hex.Length == 6 ? "FF" : "") + hex.ToUpperInvariant();
        return true;
    }
}
