/*
 * Decides text direction for languages. Once, at type initialisation, each LangEnumes member's
 * speech-to-text code is looked up as a .NET culture, and the member is kept if that culture's
 * TextInfo is right-to-left. Lookups then test membership in that set, either directly or after
 * finding the member whose socket code matches.
 */
using System;
using System.Collections.Generic;
using ZalreLia.Enumes;
using ZalreLia.Extensions;

namespace ZalreLia.Extensions;

public static class LanguageDirectionEx
{
    private static readonly HashSet<LangEnumes> RightToLeftLanguages = CreateRightToLeftLanguages();

    public static bool IsRightToLeft(this LangEnumes language)
    {
        return RightToLeftLanguages.Contains(language);
    }

    /// <summary>
    /// <paramref name="socketLanguage"/>にはソケット通信スクリプトに記載されているLangcodeを指定してください。
    /// </summary>
    /// <param name="socketLanguage">「ar」などのソケット通信スクリプトに記載されているLangcode</param>
    public static bool IsRightToLeftSocketLanguage(this string socketLanguage)
    {
        if (string.IsNullOrWhiteSpace(socketLanguage))
        {
            return false;
        }

        foreach (LangEnumes lang in Enum.GetValues(typeof(LangEnumes)))
        {
            // Socket codes compare case-insensitively, and the first matching member decides. A
            // code that matches no member gives false.
            if (!string.Equals(lang.GetSocketLang(), socketLanguage, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            return lang.IsRightToLeft();
        }

        return false;
    }

    private static HashSet<LangEnumes> CreateRightToLeftLanguages()
    {
        var rightToLeftLanguages = new HashSet<LangEnumes>();

        foreach (LangEnumes lang in Enum.GetValues(typeof(LangEnumes)))
        {
            try
            {
                var speechToTextCode = lang.GetSpeechToTextLang()?.Trim();
                if (string.IsNullOrWhiteSpace(speechToTextCode))
                {
                    continue;
                }

                // A code that names no known culture throws CultureNotFoundException, and that
                // member is left out of the set.
                var culture = System.Globalization.CultureInfo.GetCultureInfo(speechToTextCode);
                if (culture.TextInfo.IsRightToLeft)
                {
                    rightToLeftLanguages.Add(lang);
                }
            }
            catch (System.Globalization.CultureNotFoundException)
            {
            }
        }

        return rightToLeftLanguages;
    }
}
