/*
 * Builds the panel's language label text from a recognition setting and a display setting. A
 * recognition setting forms an automatic pair when it has auto-detect and translation on, uses an
 * endpoint other than "1", and names two distinct languages; such a pair lists both languages. The
 * label then adds a one-way arrow to the display target, or shows a two-way arrow when that target
 * is one of the pair.
 */
using System;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Models;
using ZalreLia.Properties;

namespace ZalreLia.UI.Panels;

internal static class PanelStreamLanguageIndicator
{
    static bool HasAutomaticPair(RecordingSetting recognition) =>
        recognition.IsTranslationEnable && recognition.IsAutoLangDetect &&
        recognition.SelectedSpeechEndpointId != "1" && !SameLanguage(recognition.Lang, recognition.TranslationLang);
    static bool SameLanguage(int left, int right) =>
        PanelStreamTranslationLanguageHelper.IsSameSocketLanguage(left.GetSocketLang(), right.GetSocketLang());
    static string LanguageName(int language, bool compact)
    {
        LangEnumes value = (LangEnumes)language;
        // Compact names use the part of the speech-to-text code before the first hyphen,
        // upper-cased.
        if (compact) return value.GetSpeechToTextLang().Trim().Split('-')[0].ToUpperInvariant();
        string socket = value.GetSocketLang();
        // Full names are looked up as a resource keyed by the socket code with its first letter
        // upper-cased, falling back to the enum's own name.
        return Resources.ResourceManager.GetString(char.ToUpperInvariant(socket[0]) + socket[1..]) ?? value.GetLangName();
    }
    internal static string RecognizedLanguages(RecordingSetting recognition, bool compact = false)
    {
        string first = LanguageName(recognition.Lang, compact);
        return HasAutomaticPair(recognition) ? $"{first}・{LanguageName(recognition.TranslationLang, compact)}" : first;
    }
    internal static string Label(RecordingSetting recognition, RecordingSetting display, bool compact)
    {
        // A display without translation shows only the recognised languages.
        if (!display.IsTranslationEnable) return RecognizedLanguages(recognition, compact);
        if (HasAutomaticPair(recognition)) {
            // When the display target is already one of the pair, the label shows the two-way
            // pair, prefixed with the Automatic resource in the full form.
            if (SameLanguage(display.TranslationLang, recognition.Lang) ||
                SameLanguage(display.TranslationLang, recognition.TranslationLang))
                return (compact ? string.Empty : Resources.Automatic + "：") +
                       LanguageName(recognition.Lang, compact) + " ⇄ " +
                       LanguageName(recognition.TranslationLang, compact);
        }
        // Otherwise the label shows the recognised languages, then an arrow to the display target.
        return RecognizedLanguages(recognition, compact) + " → " + LanguageName(display.TranslationLang, compact);
    }
}
