/*
 * Fills a summary remark's display fields from an incoming dynamic payload, handling three cases:
 * an operator-written summary, a placeholder when ChatGPT summarizing is off, and a generated
 * summary with its translation. The message is then marked final and timestamped, merged into the
 * meeting's summaries on the UI dispatcher, and passed to the subtitle editor observer.
 */
using NAudio.CoreAudioApi;
using System;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalreLia.Controls;
using ZalreLia.Extensions;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.Services;
using ZalreLia.Services.Meetings;
using ZalreLia.UI.Panels;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace ZalreLia
{
    /// <summary>
    /// PanelStream.xaml の相互作用ロジック
    /// </summary>
    public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend
    {
        // ==========================================================================
        // Fields
        // ==========================================================================


        private readonly IMeetingMessageStore meetingMessageStore;

        private bool ApplySummaryRemark(DisplayMessage message, dynamic contentData)
        {
            message.RawContent = contentData["message"]["text"].ToString();
            message.RawLanguage = contentData["message"]["language"].ToString();

            RecordingSetting useSetting = GetEffectiveRecordingSetting();

            message.IsOperatorSummary = IsSubtitleEditorSummary(GetDynamicStringValue(contentData["message"], "uid"));

            if (message.IsOperatorSummary)
            {
                // Operator summaries are shown verbatim, with translation blanked and hidden.
                message.Content = message.RawContent;
                message.TranslateContent = string.Empty;
                message.DisplayIsTranslationEnable = false;
            }
            else if (!useSetting.IsChatGPTSummarize)
            {
                // With summarizing off, the received text stays in RawContent and the panel shows
                // an orange placeholder instead.
                message.Content = Properties.Resources.SummaryInserted;
                message.TranslateContent = string.Empty;
                message.PanelTextColor = Brushes.Orange;
            }
            else
            {
                message.Content = message.RawContent;
                // If auto-detect is on and the remark is already in the translation language, the
                // main language's key is used instead, so the payload is indexed by the opposite
                // language.
                var outputLang = useSetting.IsAutoLangDetect &&
                    message.RawLanguage == useSetting.TranslationLang.GetSocketLang()
                    ? useSetting.Lang.GetSocketLang()
                    : useSetting.TranslationLang.GetSocketLang();
                message.TranslateContent = contentData["message"][outputLang].ToString();
            }

            if (useSetting.IsTranslationEnable)
            {
                message.RawTranslateLanguage = (Enumes.LangEnumes)useSetting.TranslationLang;
            }

            message.Status = Enumes.MessageStatusEnum.Final;

            string rawDateText = contentData["remarked_at"]?.ToString();
            // A missing or unparsable remarked_at falls back to the local current time.
            message.DateTime = DateTime.TryParse(rawDateText, out var parsedRemarkedAt)
                ? parsedRemarkedAt
                : DateTime.Now;
            // The merge is queued, not awaited, so it may run after this method returns; pending
            // remark updates then apply to whichever instance the collection keeps.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                var stored = PanelStreamMessageCollectionHelper.MergeHistoricalMessage(meetingMessageStore.Summaries, message, allowInsert: true);
                ApplyPendingRemarkUpdates(stored);
            });

            ObserveSubtitleEditorMessage(message, GetDynamicStringValue(contentData["message"], "uid"));

            // Operator summaries always reach the main panel; others do unless the panel is set to
            // show them only on the extraction board.
            return message.IsOperatorSummary ||
                   !AppContext.Settings.StreammingPanelProperties.IsChatGPTShowOnlyOnExtractionBoard;
        }
    }
}
