/*
 * Chooses the languages for translation requests by comparing socket language codes taken from
 * message metadata and recording settings. GetMessageSourceLanguage prefers the language recorded
 * on the message and falls back to the setting's Lang. All comparisons go through
 * IsSameSocketLanguage, which trims, lower-cases and folds two codes into "english". The other
 * methods combine these to decide whether a secondary setting needs its own translation and which
 * language an edited or incoming message should be translated into. With auto-detect on, the
 * direction is swapped when the message is already in the target language.
 */
using System;
using ZalreLia.Extensions;
using ZalreLia.Models;

namespace ZalreLia.UI.Panels;

internal static class PanelStreamTranslationLanguageHelper
{
    /// <summary>
    /// A whitespace-only RawLanguage counts as missing. With no message language and no setting,
    /// the result is an empty string.
    /// </summary>
    public static string GetMessageSourceLanguage(DisplayMessage? message, RecordingSetting? fallbackSetting)
    {
        if (!string.IsNullOrWhiteSpace(message?.RawLanguage))
        {
            return message.RawLanguage;
        }

        return fallbackSetting?.Lang.GetSocketLang() ?? string.Empty;
    }

    public static bool IsSameSocketLanguage(string? left, string? right)
    {
        string normalizedLeft = NormalizeSocketLanguage(left);
        string normalizedRight = NormalizeSocketLanguage(right);
        // Null and blank inputs both normalise to empty, so two missing languages compare as
        // equal.
        return string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
    }

    public static bool ShouldReusePrimaryTranslationForSecondary(RecordingSetting? primarySetting, RecordingSetting? secondarySetting)
    {
        if (primarySetting == null || secondarySetting == null)
        {
            return false;
        }

        // All four settings must match before the primary translation can serve the secondary
        // display unchanged.
        return primarySetting.IsTranslationEnable == secondarySetting.IsTranslationEnable
               && primarySetting.Lang == secondarySetting.Lang
               && primarySetting.TranslationLang == secondarySetting.TranslationLang
               && primarySetting.IsAutoLangDetect == secondarySetting.IsAutoLangDetect;
    }

    public static bool ShouldRequestSecondaryTranslation(RecordingSetting? primarySetting, RecordingSetting? secondarySetting, int targetTranslationLang)
    {
        if (secondarySetting == null || !secondarySetting.IsTranslationEnable)
        {
            return false;
        }

        // With primary translation off there is nothing to reuse, so the secondary must ask for
        // its own.
        if (primarySetting == null || !primarySetting.IsTranslationEnable)
        {
            return true;
        }

        // The primary already translates into this target.
        if (IsSameSocketLanguage(primarySetting.TranslationLang.GetSocketLang(), targetTranslationLang.GetSocketLang()))
        {
            return false;
        }

        // With auto-detect on, the primary also translates back into its own Lang, so that target
        // is already covered. Example: primary Lang A, TranslationLang B, auto-detect on, target A
        // → false; with auto-detect off, target A → true.
        return !primarySetting.IsAutoLangDetect || !IsSameSocketLanguage(primarySetting.Lang.GetSocketLang(), targetTranslationLang.GetSocketLang());
    }

    public static bool ShouldTranslateEditedSource(DisplayMessage? message, RecordingSetting? setting)
    {
        if (message == null || setting == null || !setting.IsTranslationEnable)
        {
            return false;
        }

        // A RemarkID of 0 or blank content leaves nothing to translate.
        if (message.RemarkID == 0 || string.IsNullOrWhiteSpace(message.Content))
        {
            return false;
        }

        int targetTranslationLang = GetEditedSourceTranslationLang(message, setting);
        string targetTranslationLanguage = targetTranslationLang.GetSocketLang();
        string sourceLanguage = GetMessageSourceLanguage(message, setting);
        // Skips the request when the message is already in the target language.
        return !IsSameSocketLanguage(sourceLanguage, targetTranslationLanguage);
    }

    public static int GetEditedSourceTranslationLang(DisplayMessage? message, RecordingSetting? setting)
    {
        if (message == null || setting == null)
        {
            // Without a message or setting, falls back to the application-wide translation
            // language.
            return AppContext.Settings.RecordingSetting.TranslationLang;
        }

        string sourceLanguage = GetMessageSourceLanguage(message, setting);
        // Example: Lang A, TranslationLang B, auto-detect on, and the message is detected as B →
        // translate into A rather than B into B.
        if (setting.IsAutoLangDetect && IsSameSocketLanguage(sourceLanguage, setting.TranslationLang.GetSocketLang()))
        {
            return setting.Lang;
        }

        return setting.TranslationLang;
    }

    public static int? GetSecondaryTranslationLangForIncomingMessage(DisplayMessage? message, RecordingSetting? setting, RecordingSetting? primarySetting)
    {
        // Only auto-detect settings can receive messages spoken in their own translation target
        // language.
        if (message == null || setting == null || !setting.IsAutoLangDetect)
        {
            return null;
        }

        // 予備設定が主設定と同じ場合は主翻訳を再利用するため、補助翻訳は不要。
        if (ShouldReusePrimaryTranslationForSecondary(primarySetting, setting))
        {
            return null;
        }

        // 原文言語が予備設定の翻訳先言語と一致するメッセージのみ対象とする。
        string? sourceLanguage = GetMessageSourceLanguage(message, setting);
        string secondaryLanguage = setting.TranslationLang.GetSocketLang();
        if (!IsSameSocketLanguage(sourceLanguage, secondaryLanguage))
        {
            return null;
        }

        // Here the source matches TranslationLang and auto-detect is on, so this always returns
        // setting.Lang.
        return GetEditedSourceTranslationLang(message, setting);
    }
    private static string NormalizeSocketLanguage(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return string.Empty;
        }

        string normalized = language.Trim().ToLowerInvariant();
        // Both of these codes compare as "english", so they match each other and "english".
        if (normalized == "uk" || normalized == "enindia")
        {
            return "english";
        }

        return normalized;
    }
}
