/*
 * Sets the display state of a finished subtitle message from its server data: auto-correct
 * colouring, speaker-label visibility and editability, the final timestamp, and a language-swap
 * flag. Speaker labels share the labelMap dictionary on speechToTextByRENLANOR, which maps each
 * original label to its shown label, and FindOriginalDiarizationLabel looks that mapping up in
 * reverse.
 */
using System;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Models;
using ZalreLia.Services.Meetings;
using ZalreLia.UI.MessageEditing;

namespace ZalreLia;

public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend
{
    private void ApplyRemarkAutoCorrect(DisplayMessage message, dynamic messageData)
    {
        // Nothing changes unless the string form of auto_correct is exactly "True".
        if (!DoesPropertyExist(messageData, "auto_correct"))
            return;
        if (messageData["auto_correct"].ToString() != "True")
            return;

        // The panel text brush is the default, and MediumAquamarine replaces it only when
        // auto_correct_status is also "True".
        message.AutoCorrectColor = AppContext.Settings.StreammingPanelProperties.TextBrush;
        if (DoesPropertyExist(messageData, "auto_correct_status") &&
            messageData["auto_correct_status"].ToString() == "True")
        {
            message.AutoCorrectColor = System.Windows.Media.Brushes.MediumAquamarine;
        }
        message.isAutoCorrect = "Visible";
    }

    private void ApplyRemarkDiarization(DisplayMessage message)
    {
        // A mixer-identified message with a label is shown but not editable, and it returns before
        // labelMap is touched.
        if (Audio.Mixer.MixerResultIdentity.TrySlot(
                message.RecognitionResultId, out _) &&
            !string.IsNullOrEmpty(message.Label))
        {
            message.isDiarization = "Visible";
            message.isEditDiarization = "False";
            return;
        }

        if (!UsesStandardModeFeatures)
        {
            message.isDiarization = "Collapsed";
            message.isEditDiarization = "False";
            return;
        }

        // In standard mode an empty label leaves both visibility flags as they were.
        if (string.IsNullOrEmpty(message.Label))
            return;

        message.isDiarization = "Visible";
        message.OriginalLabel = message.Label;

        if (speechToTextByRENLANOR == null)
        {
            message.isEditDiarization = "False";
            return;
        }

        // Combined labels are read-only, and each part is registered on its own. For example,
        // "Alice / Bob" splits into "Alice " and " Bob", which are then trimmed.
        if (message.Label.Contains(" / "))
        {
            message.isEditDiarization = "False";
            message.OriginalLabel = message.Label;
            var parts = message.Label.Split('/');
            for (int index = 0; index < parts.Length; index++)
            {
                string part = parts[index];
                RegisterDiarizationLabel(part.Trim());
            }

            return;
        }

        message.isEditDiarization = "True";
        // A label that is already a renamed value maps back to its key. For example, with labelMap
        // {"Speaker 1" → "Alice"}, the label "Alice" yields OriginalLabel "Speaker 1", and because
        // that key already exists nothing is added.
        string originalLabel = FindOriginalDiarizationLabel(message.Label);
        message.OriginalLabel = originalLabel;

        if (!speechToTextByRENLANOR.labelMap.ContainsKey(originalLabel))
        {
            speechToTextByRENLANOR.labelMap.Add(originalLabel, message.Label);
        }
    }

    private void RegisterDiarizationLabel(string label)
    {
        string originalLabel = FindOriginalDiarizationLabel(label);
        if (!speechToTextByRENLANOR.labelMap.ContainsKey(originalLabel))
        {
            speechToTextByRENLANOR.labelMap.Add(originalLabel, label);
        }
    }

    /// <summary>
    /// This is a linear reverse lookup: it returns the first key whose value matches, in
    /// enumeration order, or the label itself when no value matches.
    /// </summary>
    private string FindOriginalDiarizationLabel(string label)
    {
        foreach (var item in speechToTextByRENLANOR.labelMap)
        {
            if (item.Value == label)
            {
                return item.Key;
            }
        }

        return label;
    }

    private void FinalizeNormalRemark(DisplayMessage message,
        dynamic contentData)
    {
        message.Status = MessageStatusEnum.Final;

        string speeched_at = GetDynamicStringValue(contentData, "speeched_at");
        string remarked_at = GetDynamicStringValue(contentData, "remarked_at");
        // speeched_at is tried first, and remarked_at is parsed only when that fails. When neither
        // parses, the local current time is used.
        message.HasServerMessageTime =
            DateTime.TryParse(speeched_at, out DateTime newTime) ||
            DateTime.TryParse(remarked_at, out newTime);
        message.DateTime = message.HasServerMessageTime
            ? newTime : DateTime.Now;

        // Once the message is final, the streaming dictionary-hit and language state for its user
        // is cleared.
        ClearStreamingDictionaryHit(message.UserCode);
        ClearStreamingLanguage(message.UserCode);
    }

    private void ApplyRemarkTranslationTarget(DisplayMessage message,
        out bool isLanguageSwapped)
    {
        isLanguageSwapped = false;
        var recordingSetting = GetEffectiveRecordingSetting();
        string translationLang =
            EnumEx.GetSocketLang(recordingSetting.TranslationLang);
        // The swap is flagged only when auto-detection is on and the detected language equals the
        // target, and then the recording's source language becomes the translation language.
        if (recordingSetting.IsAutoLangDetect &&
            IsSameSocketLanguage(message.RawLanguage, translationLang))
        {
            isLanguageSwapped = true;
            message.RawTranslateLanguage =
                (LangEnumes)recordingSetting.Lang;
        }
    }
}
