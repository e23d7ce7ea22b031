/*
 * Adapts each displayed message to the translation setting of the view showing it, without
 * overwriting the message's own settings. ApplyDisplaySetting copies the display flags and hides
 * translation when source and target languages match without auto-detect. It marks an existing
 * translation ready when that translation is in the target language, and otherwise clears a
 * translation in the wrong language. HasTranslationForTargetLanguage is the shared language check.
 * ApplyAvailableSecondaryTranslation first tries a stored copy of the message, found by RemarkID,
 * before falling back to the message's own translation.
 */
using System;
using ZalreLia.Extensions;
using ZalreLia.Models;

namespace ZalreLia.UI.Panels;

internal static class PanelStreamSecondaryTranslationDisplayHelper
{
    /// <summary>
    /// 表示メッセージごとに、予備メッセージが自身の翻訳設定を上書きしないよう表示用プロパティへ反映する。
    /// </summary>
    public static void ApplyDisplaySetting(DisplayMessage? message, RecordingSetting? setting)
    {
        if (message == null || setting == null)
        {
            return;
        }

        // Operator summaries never show translation, and their other display flags are left
        // unchanged.
        if (message.IsOperatorSummary)
        {
            message.DisplayIsTranslationEnable = false;
            return;
        }

        // The source language falls back to the global recording setting, not to the display
        // setting passed in.
        string sourceLanguage = PanelStreamTranslationLanguageHelper.GetMessageSourceLanguage(message, AppContext.Settings.RecordingSetting);
        string targetLanguage = setting.TranslationLang.GetSocketLang();
        bool isSameLanguage = PanelStreamTranslationLanguageHelper.IsSameSocketLanguage(sourceLanguage, targetLanguage);
        // Example: target language equals the source with auto-detect off → hidden; with
        // auto-detect on → kept, since the text may be the reversed translation.
        bool shouldHideForSameLanguage = setting.IsTranslationEnable && isSameLanguage && !setting.IsAutoLangDetect;

        // 原文と翻訳先が同じ場合、通常メッセージはここで表示翻訳を止める。
        // 一方、自動言語判定が有効な場合は翻訳表示を残す。
        message.DisplayIsTranslationEnable = setting.IsTranslationEnable && !shouldHideForSameLanguage;
        message.DisplayIsOnlyTranslate = setting.IsOnlyTranslate;
        message.DisplayIsAutoLangDetect = setting.IsAutoLangDetect;
        message.DisplayIsLanguageFlagVisible = setting.IsLanguageFlagVisible;
        message.DisplayTranslationLang = setting.TranslationLang;

        // Past this point, translation is enabled and either the languages differ or auto-detect
        // is on.
        if (!setting.IsTranslationEnable || shouldHideForSameLanguage)
        {
            return;
        }

        // 表示対象の翻訳先と既存の翻訳文が一致する場合は、
        // その既存翻訳文を表示に使う。
        bool hasMatchingTranslation = HasTranslationForTargetLanguage(message, setting);

        // 既存翻訳文をそのまま使える場合は、表示可能として終了する。
        if (hasMatchingTranslation)
        {
            message.IsTranslationDisplayReady = true;
            return;
        }

        // 到着済みの翻訳文が、現在の表示対象言語に合わない場合だけ消す。
        if (ShouldClearSecondaryTranslation(message, setting))
        {
            // Clearing also resets readiness, so the scheduler or a later copy can supply the
            // correct translation.
            message.TranslateContent = string.Empty;
            message.IsTranslationDisplayReady = false;
        }
    }

    /// <summary>
    /// 表示対象の設定と、保持している既存翻訳文の言語が一致するかを判定する。
    /// </summary>
    public static bool HasTranslationForTargetLanguage(DisplayMessage? message, RecordingSetting? setting)
    {
        if (message == null || setting == null || !setting.IsTranslationEnable)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(message.TranslateContent))
        {
            return false;
        }

        // The expected language follows the auto-detect swap, so a message spoken in the target
        // language expects setting.Lang.
        int targetTranslationLang = PanelStreamTranslationLanguageHelper.GetEditedSourceTranslationLang(message, setting);
        string targetLanguage = targetTranslationLang.GetSocketLang();
        // Compares against the language the stored translation actually came back in.
        string? existingLanguage = message.RawTranslateLanguage.GetSocketLang<ZalreLia.Enumes.LangEnumes>();
        return PanelStreamTranslationLanguageHelper.IsSameSocketLanguage(existingLanguage, targetLanguage);
    }

    /// <summary>
    /// 既存ソースメッセージから翻訳文・翻訳言語・表示準備状態を表示先へ転記する。
    /// </summary>
    public static void CopyTranslation(DisplayMessage? target, DisplayMessage? source)
    {
        if (target == null || source == null)
        {
            return;
        }

        target.TranslateContent = source.TranslateContent;
        target.RawTranslateLanguage = source.RawTranslateLanguage;
        // Any non-blank translated text counts as ready, even if the source message was never
        // promoted.
        target.IsTranslationDisplayReady = source.IsTranslationDisplayReady || !string.IsNullOrWhiteSpace(source.TranslateContent);
    }

    /// <summary>
    /// 既存ストアまたは表示中の同一メッセージから、対象言語に一致する翻訳文を転記して使用可能として扱う。
    /// </summary>
    public static void ApplyAvailableSecondaryTranslation(DisplayMessage? message, RecordingSetting? setting, Func<int, DisplayMessage?>? findStoredMessageByRemarkId)
    {
        if (message == null || setting == null || !setting.IsTranslationEnable)
        {
            return;
        }

        // A stored copy takes priority. When no lookup is given or its translation does not match,
        // the message's own translation is checked.
        DisplayMessage? storedMessage = findStoredMessageByRemarkId?.Invoke(message.RemarkID);
        if (HasTranslationForTargetLanguage(storedMessage, setting))
        {
            CopyTranslation(message, storedMessage);
            return;
        }

        if (HasTranslationForTargetLanguage(message, setting))
        {
            message.IsTranslationDisplayReady = true;
        }
    }

    private static bool ShouldClearSecondaryTranslation(DisplayMessage? message, RecordingSetting? setting)
    {
        if (message == null || setting == null)
        {
            return false;
        }

        if (!setting.IsTranslationEnable)
        {
            return false;
        }

        // Uses the same global fallback as ApplyDisplaySetting.
        string sourceLanguage = PanelStreamTranslationLanguageHelper.GetMessageSourceLanguage(message, AppContext.Settings.RecordingSetting);
        string targetLanguage = setting.TranslationLang.GetSocketLang();
        // Same-language messages keep their text. ApplyDisplaySetting has already returned for
        // this case without auto-detect, so this keeps the text of auto-detect messages.
        if (PanelStreamTranslationLanguageHelper.IsSameSocketLanguage(sourceLanguage, targetLanguage))
        {
            return false;
        }

        return !HasTranslationForTargetLanguage(message, setting);
    }
}
