/*
 * Turns an incoming remark's translation into the caption text shown for a message, then shares it
 * with the meeting when it has been corrected. The text is read from the message data under a
 * socket language key, stripped of keyboard emoji, passed through the dictionary replacements, and
 * converted to Taiwanese traditional Chinese if the chosen language is "taiwan". A corrected line
 * is sent only for the signed-in user's own remarks.
 */
using System;
using System.Collections.Generic;
using ZalreLia.Extensions;
using ZalreLia.Speech.Text;

namespace ZalreLia;

partial class PanelStream
{
    /// <summary>
    /// Returns early, leaving TranslateContent untouched, for local mixer finals or when the
    /// recording setting skips remark translation.
    /// </summary>
    private void ApplyNormalRemarkTranslation(Models.DisplayMessage message, dynamic messageData, bool isLanguageSwapped)
    {
        var setting = GetEffectiveRecordingSetting();
        if (IsLocalMixerFinal(message) || ShouldSkipRemarkTranslation(setting))
        {
            return;
        }
        // When languages are swapped, the caption comes from the source-language field instead of
        // the translation-language field.
        if (isLanguageSwapped)
        {
            var detectedLang = setting.Lang.GetSocketLang();
            string sourceMessage = GetDynamicStringValue(messageData, detectedLang);
            // An empty value means no text for that language, so nothing is shown or sent.
            if (sourceMessage == "") return;

            sourceMessage = sourceMessage.CleanKeyboardEmoji();
            message.TranslateContent = sourceMessage;
            if (IsSignedInAccount(message.UserCode) && UsesStandardModeFeatures && speechToTextByRENLANOR != null)
            {
                List<string> splitList = new();
                message.TranslateContent = speechToTextByRENLANOR.replaceByDictionary(sourceMessage, ref splitList, detectedLang, true);
            }
            if ((setting.IsAutoLangDetect ? detectedLang : setting.Lang.GetSocketLang()) == "taiwan")
            {
                message.TranslateContent = OpenCCHelper.ToTaiwanFromSimplified(message.TranslateContent);
            }
            // Compares against the emoji-cleaned text, so only dictionary or Taiwan conversion
            // changes trigger a send.
            if (sourceMessage != message.TranslateContent)
            {
                SendRemarkTranslation(message, detectedLang);
            }
            return;
        }

        var targetLang = setting.TranslationLang.GetSocketLang();
        string translatedMessage = GetDynamicStringValue(messageData, targetLang);
        if (translatedMessage == "") return;

        translatedMessage = translatedMessage.CleanKeyboardEmoji();
        message.TranslateContent = translatedMessage;
        if (IsSignedInAccount(message.UserCode) && UsesStandardModeFeatures && speechToTextByRENLANOR != null)
        {
            List<string> splitList = new();
            message.TranslateContent = speechToTextByRENLANOR.replaceByDictionary(translatedMessage, ref splitList, targetLang, true);
        }
        if (targetLang == "taiwan")
        {
            message.TranslateContent = OpenCCHelper.ToTaiwanFromSimplified(message.TranslateContent);
        }
        if (translatedMessage != message.TranslateContent)
        {
            SendRemarkTranslation(message, targetLang);
        }
    }

    private void SendRemarkTranslation(Models.DisplayMessage message, string targetLanguage)
    {
        // Checked again so other participants' remarks are never sent.
        if (!IsSignedInAccount(message.UserCode))
        {
            return;
        }

        meetingTransport.PutTranslation(message.RemarkID, message.TranslateContent, targetLanguage);
    }

    private static bool IsSignedInAccount(string userCode)
    {
        var currentUserCode = AppContext.User?.UserCode;
        // Without a current user code nothing matches; the comparison is exact and case-sensitive.
        return !string.IsNullOrWhiteSpace(currentUserCode)
            && string.Equals(userCode, currentUserCode, StringComparison.Ordinal);
    }
}
