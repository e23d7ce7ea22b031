/*
 * Parses version strings strictly, so remote minimums and the running version compare the same
 * way. Three-component and zero-revision four-component forms both become a three-component
 * Version.
 */
using System;
using System.Globalization;

namespace ZalreLia.Services.Authentication;

internal static class ApplicationVersion
{
    // Accepts three numeric components, or four when the fourth is zero.
    internal static bool TryParse(string text, out Version version)
    {
        version = null;
        // Null, empty, or text longer than 43 characters is rejected before splitting.
        if (string.IsNullOrEmpty(text) || text.Length > 43)
            return false;
        var parts = text.Split('.');
        if (parts.Length != 3 && parts.Length != 4)
            return false;
        var values = new int[4];
        for (var index = 0; index < parts.Length; index++)
        {
            if (parts[index].Length == 0)
                return false;
            // The character check rejects signs, spaces and other digit forms before int.TryParse
            // runs. A part that overflows int still fails in TryParse.
            foreach (var c in parts[index])
                if (c is < '0' or > '9')
                    return false;
            if (!int.TryParse(parts[index], NumberStyles.None, CultureInfo.InvariantCulture,
                out values[index]))
                return false;
        }
        if (values[3] != 0)
            return false;
        version = new Version(values[0], values[1], values[2]);
        return true;
    }
}
