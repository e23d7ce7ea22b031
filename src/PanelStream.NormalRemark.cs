/*
 * Builds a finished caption message from a recognition payload. ApplyNormalRemark unwraps the
 * payload's "message" object and has InitializeNormalRemark copy the text, ids and language onto
 * the DisplayMessage. It then applies the translation target, auto-correction, speaker label and
 * translation before finalizing. Diarization and translation run through TryApplyRemarkDecoration,
 * so an exception there is logged and the message is still finalized.
 */
using System;
using ZalreLia.Models;
using ZalreLia.UI.Shared;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Services.Meetings;
using ZalreLia.Enumes;
using ZalreLia.UI.MessageEditing;

namespace ZalreLia
{
    public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend,
        ISubtitleScriptRegistrationBackend, IDisposable, ITranscriptionBoardLifecycle,
        ITranscriptionBoardSettingsTarget, ITranscriptionBoardDialogHost, ITranscriptionBoardMeetingDialogHost,
        ITranscriptionBoardDictionaryTarget, ITranscriptionBoardAlternativeTextTarget,
        ITranscriptionBoardMessageEditingTarget
    {
        private void InitializeNormalRemark(DisplayMessage message, dynamic messageData)
        {
            message.Content = messageData["text"].ToString();
            message.FinalReceivedSource = message.Content;
            string remarkUid = GetDynamicStringValue(messageData, "uid");
            message.RecognitionRemarkUid = remarkUid;
            message.RecognitionResultId = GetDynamicStringValue(messageData, "stream_id");
            // When the payload has no stream_id, the id falls back first to the cached streaming
            // display id for this user and uid, then to the uid itself.
            if (string.IsNullOrWhiteSpace(message.RecognitionResultId))
                message.RecognitionResultId = GetCachedFinalStreamingDisplayId(
                    message.UserCode,
                    remarkUid);
            if (string.IsNullOrWhiteSpace(message.RecognitionResultId))
                message.RecognitionResultId = remarkUid;
            message.RawLanguage = GetDynamicStringValue(messageData, "language");
            if (string.IsNullOrWhiteSpace(message.RawLanguage))
                message.RawLanguage = ResolveStreamingLanguage(messageData, message.UserCode);
            // Only the key's presence is checked; its contents are not read.
            message.HasDictionaryHit = DoesPropertyExist(messageData, "dictionary_words");
            var recordingSetting = GetEffectiveRecordingSetting();
            // With translation disabled, RawTranslateLanguage keeps whatever value it already had.
            if (recordingSetting.IsTranslationEnable)
                message.RawTranslateLanguage = (LangEnumes)recordingSetting.TranslationLang;
            message.IsTranslationDisplayReady = false;
            // RawContent is captured here, before ApplyRemarkAutoCorrect runs later in
            // ApplyNormalRemark.
            message.RawContent = message.Content;
            ApplyDisplayModeMessageLayout(message);
        }

        private void ApplyNormalRemark(DisplayMessage message, dynamic contentData)
        {
            var messageData = contentData["message"];
            InitializeNormalRemark(message, messageData);

            ApplyRemarkTranslationTarget(message, out var isTranslationLanguageSwapped);
            ApplyRemarkAutoCorrect(message, messageData);
            message.Label = GetDynamicStringValue(messageData, "diarization");
            // If the diarization step throws, isEditDiarization is set to the string "False".
            if (!TryApplyRemarkDecoration(() => ApplyRemarkDiarization(message)))
                message.isEditDiarization = "False";
            // Layout is applied again because the label and diarization may have changed since
            // initialization.
            ApplyDisplayModeMessageLayout(message);
            TryApplyRemarkDecoration(() => ApplyNormalRemarkTranslation(
                message,
                messageData,
                isTranslationLanguageSwapped));

            FinalizeNormalRemark(message, contentData);
        }

        /// <summary>
        /// Catches every exception, logs it and returns false, so the caller can go on with the
        /// next step.
        /// </summary>
        private static bool TryApplyRemarkDecoration(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                return false;
            }
        }
    }
}
