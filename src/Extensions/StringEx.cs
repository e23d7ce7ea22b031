/*
 * Small string conversions through Convert, where parsing uses the current culture and a null
 * string converts to 0.
 */
using System;
using System.Collections.Generic;
using ZalreLia.Properties;

namespace ZalreLia.Extensions;

public static class StringEx
{
    public static int ToInt(this string str)
    {
        return Convert.ToInt32(str);
    }

    public static string ToJapaneseDateFormat(this string str)
    {
        return Convert.ToDateTime(str).ToString(Resources.DateFormat);
    }

    public static bool IsNumber(this string text)
    {
        try
        {
            var result = Convert.ToInt32(text);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Entries are removed in list order, so order matters: "aXbb" with ["X","ab"] gives "b", while
    /// ["ab","X"] gives "abb".
    /// </summary>
    public static string Remove(this string text, List<string> listTrashText)
    {
        foreach (var s in listTrashText)
        {
            text = text.Replace(s, "");
        }

        return text;
    }

    public static bool ContainsIgnoreCase(this string source, string value)
    {
        if (source is null || value is null)
        {
            return false;
        }

        // Matching is ordinal and ignores case. An empty value is found at index 0 and so returns
        // true.
        return source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
