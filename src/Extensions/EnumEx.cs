/*
 * Reads per-member metadata from enum values by reflection. Each lookup finds the public field
 * named by the value, takes the first UrlAttribute or LangAttribute on it and returns one of that
 * attribute's strings. When the field has no such attribute, the member name from ToString is
 * returned instead, and a non-enum type argument gives null. The int overloads first check the
 * number against LangEnumes with Enum.IsDefined, then cast and reuse the generic lookup.
 */
using System;
using System.Reflection;
using System.Windows;
using ZalreLia.Enumes;
using ZalreLia.Models;
using ZalreLia.Network;

namespace ZalreLia.Extensions;

public static class EnumEx
{
    public static string GetUrl<T>(this T enumValue) where T : struct, IConvertible
    {
        if (!typeof(T).IsEnum)
        {
            return null;
        }

        var str = enumValue.ToString();
        // GetField finds nothing for a value that is not a named member, such as 999 cast to the
        // enum, whose ToString is "999". fieldInfo is then null and that text is returned as is.
        var fieldInfo = enumValue.GetType().GetField(enumValue.ToString());
        if (fieldInfo != null)
        {
            // Only the first matching attribute is read; any further ones on the same member are
            // ignored.
            var attr = fieldInfo.GetCustomAttributes(typeof(UrlAttribute), true);
            if (attr is { Length: > 0 })
            {
                str = ServiceOrigin.Apply(((UrlAttribute)attr[0]).Url);
            }
        }

        return str;
    }

    public static string GetUrlF<T>(this T enumValue, int valueIndex) where T : struct, IConvertible
    {
        if (!typeof(T).IsEnum)
        {
            return null;
        }

        var str = enumValue.ToString();
        var fieldInfo = enumValue.GetType().GetField(enumValue.ToString());
        if (fieldInfo != null)
        {
            var attr = fieldInfo.GetCustomAttributes(typeof(UrlAttribute), true);
            if (attr is { Length: > 0 })
            {
                // valueIndex selects one entry of UrlsF, so it must be a valid index into that
                // collection. The index is not used at all when the member has no UrlAttribute.
                str = ServiceOrigin.Apply(((UrlAttribute)attr[0]).UrlsF[valueIndex]);
            }
        }

        return str;
    }

    /// <summary>
    /// Unlike GetUrl and GetUrlF, the LangAttribute readers have no struct constraint, so the
    /// IsEnum check is the only guard on T.
    /// </summary>
    public static string GetLangName<T>(this T enumValue)
    {
        if (!typeof(T).IsEnum)
        {
            return null;
        }

        var str = enumValue.ToString();
        var fieldInfo = enumValue.GetType().GetField(enumValue.ToString());
        if (fieldInfo != null)
        {
            var attr = fieldInfo.GetCustomAttributes(typeof(LangAttribute), true);
            if (attr is { Length: > 0 })
            {
                str = ((LangAttribute)attr[0]).LanguageName;
            }
        }

        return str;
    }

    public static string GetSocketLang<T>(this T enumValue)
    {
        if (!typeof(T).IsEnum)
        {
            return null;
        }

        var str = enumValue.ToString();
        var fieldInfo = enumValue.GetType().GetField(enumValue.ToString());
        if (fieldInfo != null)
        {
            var attr = fieldInfo.GetCustomAttributes(typeof(LangAttribute), true);
            if (attr is { Length: > 0 })
            {
                str = ((LangAttribute)attr[0]).SocketPropertyDefine;
            }
        }

        return str;
    }

    public static string GetSocketLang(this int langValue)
    {
        // Checking IsDefined first keeps a number with no LangEnumes member away from the generic
        // lookup, which would otherwise return its digits as text, so such a number gives null
        // instead.
        if (!Enum.IsDefined(typeof(LangEnumes), langValue))
        {
            return null;
        }

        return ((LangEnumes)langValue).GetSocketLang();
    }

    public static string GetLangName(this int langValue)
    {
        if (!Enum.IsDefined(typeof(LangEnumes), langValue))
        {
            return null;
        }

        return ((LangEnumes)langValue).GetLangName();
    }

    public static string GetSpeechToTextLang<T>(this T enumValue)
    {
        if (!typeof(T).IsEnum)
        {
            return null;
        }

        var str = enumValue.ToString();
        var fieldInfo = enumValue.GetType().GetField(enumValue.ToString());
        if (fieldInfo != null)
        {
            var attr = fieldInfo.GetCustomAttributes(typeof(LangAttribute), true);
            if (attr is { Length: > 0 })
            {
                str = ((LangAttribute)attr[0]).SpeechToTextPropertyDefine;
            }
        }

        return str;
    }

    public static string GetSpeechToTextLang(this int langValue)
    {
        if (!Enum.IsDefined(typeof(LangEnumes), langValue))
        {
            return null;
        }

        return ((LangEnumes)langValue).GetSpeechToTextLang();
    }

    public static string GetImageAlterTextLang<T>(this T enumValue)
    {
        if (!typeof(T).IsEnum)
        {
            return null;
        }

        var str = enumValue.ToString();
        var fieldInfo = enumValue.GetType().GetField(enumValue.ToString());
        if (fieldInfo != null)
        {
            var attr = fieldInfo.GetCustomAttributes(typeof(LangAttribute), true);
            if (attr is { Length: > 0 })
            {
                str = ((LangAttribute)attr[0]).ImageAlterText;
            }
        }

        return str;
    }

    public static string GetEmojiLang<T>(this T enumValue)
    {
        if (!typeof(T).IsEnum)
        {
            return null;
        }

        var str = enumValue.ToString();
        var fieldInfo = enumValue.GetType().GetField(enumValue.ToString());
        if (fieldInfo != null)
        {
            var attr = fieldInfo.GetCustomAttributes(typeof(LangAttribute), true);
            if (attr is { Length: > 0 })
            {
                str = ((LangAttribute)attr[0]).EmojiLang;
            }
        }

        return str;
    }
}
