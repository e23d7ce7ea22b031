/*
 * Applies a speaker-label edit from an incoming payload to captions in this window and in every
 * open secondary panel. The handler reads the old and new labels and runs the work on the UI
 * thread. It updates individual remarks when remark ids are present, otherwise the whole session.
 * Both paths relabel only captions that have an original label and still show the old label.
 */
using ZalreLia.Controls;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Settings;
using ZalreLia.Speech.RenlaNorRecognition;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.Panels;
using ZalreLia.UI.Shared;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZalreLia
{
    public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend, IDisposable, ITranscriptionBoardLifecycle, ITranscriptionBoardSettingsTarget, ITranscriptionBoardDialogHost, ITranscriptionBoardMeetingDialogHost, ITranscriptionBoardDictionaryTarget, ITranscriptionBoardAlternativeTextTarget, ITranscriptionBoardMessageEditingTarget
    {
        /// <summary>
        /// Expects data.message.content.data.content to hold before_label, diarization_label and
        /// optional remark_ids; any exception, including one thrown inside the dispatched work, is
        /// logged and not rethrown.
        /// </summary>
        private void MessageContentTypeEditDiarization(dynamic data)
        {
            try
            {
                var messageData = data["message"]["content"]["data"];
                string before = messageData["content"]["before_label"].ToString();
                string edited = messageData["content"]["diarization_label"].ToString();

                //もし、相談・補足にあるならその相談・補足の余韻ラベルを編集をする
                if (messageData["content"]["remark_ids"] != null)
                {
                    // Each remark id arrives as a string and is converted with ToInt; Invoke
                    // blocks until the UI thread finishes, so remarks are applied one at a time in
                    // payload order.
                    foreach (string remark in messageData["content"]["remark_ids"])
                    {
                        // UI スレッドで処理
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            UpdateDiarizationLabelForRemark(remark.ToInt(), before, edited);
                        });
                    }
                }
                else
                {
                    // UI スレッドで処理
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        UpdateDiarizationLabelForAll(before, edited);
                    });
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        /// <summary>
        /// Only the last caption carrying this remark id is relabelled, all under lockObject; if
        /// the main store has no matching caption, the method returns before secondary panels are
        /// touched.
        /// </summary>
        private void UpdateDiarizationLabelForRemark(int remarkId, string before, string edited)
        {
            lock (lockObject)
            {
                var index = PanelStreamMessageCollectionHelper.IndexOfLastByRemarkId(meetingMessageStore.Messages, remarkId);

                if (index == -1)
                    return;

                if (meetingMessageStore.Messages[index].OriginalLabel == "")
                    return;

                if (meetingMessageStore.Messages[index].Label != before)
                    return;

                    UpdateMessageInCollection(index, message =>
                    {
                        message.Label = edited;
                    });

                foreach (var panel in mainWindow?.GetSecondaryPanelsSnapshot() ?? [])
                {
                    if (panel == null || panel.IsClosed || panel.SubMessages == null) continue;

                    // Each panel applies the same rules on its own, e.g. before "Speaker 1",
                    // edited "Alice": the panel's last caption for that remark reading "Speaker 1"
                    // becomes "Alice", one reading "Bob" is left alone.
                    var message = PanelStreamMessageCollectionHelper.FindLastByRemarkId(panel.SubMessages, remarkId);
                    if (message != null && message.OriginalLabel != "" && message.Label == before)
                    {
                        message.Label = edited;
                        // Panel items are changed in place rather than through
                        // UpdateMessageInCollection, so this notification is what refreshes their
                        // bindings.
                        message.NotifyAllPropertiesChanged();
                    }
                }
            }
        }

        private void UpdateDiarizationLabelForAll(string before, string edited)
        {
            // Outside standard mode, or with no VELVERO API recognizer, neither the label map nor
            // any caption changes.
            if (!UsesStandardModeFeatures || speechToTextByRENLANOR == null)
                return;

            // The key of the first map entry whose value equals before is re-pointed to edited;
            // none is left when EditDiarization already renamed it here.
            var name = speechToTextByRENLANOR.labelMap.FirstOrDefault(kvp => kvp.Value == before).Key;

            if (name != null) speechToTextByRENLANOR.labelMap[name] = edited;

            for (int i = 0; i < meetingMessageStore.Messages.Count(); i++)
            {
                // Every matching caption is relabelled here, not just the last, and lockObject is
                // taken per caption rather than around the loop.
                if (meetingMessageStore.Messages[i].OriginalLabel != "" && meetingMessageStore.Messages[i].Label == before)
                {
                    lock (lockObject)
                    {
                        UpdateMessageInCollection(i, message =>
                        {
                            message.Label = edited;
                        });
                    }
                }
            }

            // Secondary panel items are updated without taking lockObject.
            foreach (var panel in mainWindow?.GetSecondaryPanelsSnapshot() ?? [])
            {
                if (panel == null || panel.IsClosed || panel.SubMessages == null) continue;

                foreach (var item in panel.SubMessages)
                {
                    if (item.OriginalLabel != "" && item.Label == before)
                    {
                        item.Label = edited;
                        item.NotifyAllPropertiesChanged();
                    }
                }
            }
        }
    }
}
