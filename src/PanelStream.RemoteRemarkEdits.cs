/*
 * Routes live meeting payloads and local speech features for the caption panel. The dictionary
 * setters push replacement rules to the main recognizer and to every mixer session. SendChatGPT
 * buffers remarks in chatGPTString until their combined length reaches the usage-limit threshold,
 * then requests a summary on a background thread and sends it back as a remark from the UI thread.
 * Remote edit and translation payloads become ReceivedRemarkUpdate objects. Updates whose remark
 * is not yet Final wait in pendingRemarkUpdates until ApplyPendingRemarkUpdates replays them.
 * Deletions cache a clone in deletedMessagesByRemarkId under lockObject so that a later restore
 * can reinsert it by time.
 */
using Google.Protobuf.Collections;
using NAudio.CoreAudioApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using WinRT;
using static System.Console;
using ZalreLia.Controls;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Security;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Infrastructure.Threading;
using ZalreLia.Models;
using ZalreLia.Network;
using ZalreLia.Services.Audio;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Settings;
using MeCab;
using ZalreLia.Services.AI;
using ZalreLia.UI.Dialogs;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.Panels;
using ZalreLia.UI.Shared;
using static System.Net.WebRequestMethods;


namespace ZalreLia
{
    public partial class PanelStream
    {
        /// <summary>
        /// Overridable hook; the base class never skips translation, whatever the recording setting
        /// is.
        /// </summary>
        protected virtual bool ShouldSkipRemarkTranslation(ZalreLia.Models.RecordingSetting setting)
        {
            return false;
        }

        /// <summary>
        /// The base panel reads streaming translation from the incoming message; a derived panel
        /// can override this to turn it off.
        /// </summary>
        protected virtual bool ShouldReadStreamingTranslationFromMessage => true;

        /// <summary>
        /// Marks text as still streaming with an ellipsis; for right-to-left socket languages it
        /// first adds the Unicode right-to-left mark so the ellipsis lands at the reading end, e.g.
        /// "abc" in a left-to-right language becomes "abc…".
        /// </summary>
        private static string AppendStreamingIndicator(string content, string socketLanguage)
        {
            return socketLanguage.IsRightToLeftSocketLanguage()
                ? $"{content}\u200F…"
                : $"{content}…";
        }

        /// <summary>
        /// Parses the payload's raw order value against the current meetingId and the given user
        /// code; the result may be null, so callers must handle a missing order.
        /// </summary>
        private RemarkOrder? ReadRemarkOrder(JToken payload, string? userCode)
        {
            return RemarkOrder.Parse(ReceivedRemarkUpdate.ReadOrderValue(payload), meetingId, userCode);
        }

        private static DateTime ParseStreamingMessageTime(JObject data, out bool hasServerTime)
        {
            // Prefers the nested content time and falls back to the message-level time.
            var timeToken = data.SelectToken("message.content.time") ?? data.SelectToken("message.time");
            // When neither token is present or parsable, hasServerTime is false and the local
            // clock is used instead, so callers can tell server time from a fallback.
            hasServerTime = DateTime.TryParse(timeToken?.ToString(), out var messageTime);

            return hasServerTime ? messageTime : DateTime.Now;
        }

        public void SetEditDictionary()
        {
            // Dictionary changes only apply to a visible, undisposed panel in standard mode;
            // otherwise the call is silently ignored.
            if (!UsesStandardModeFeatures || mIsDisposed || !IsVisible)
            {
                return;
            }

            // Recognizer instances must exist before they can receive the dictionary.
            EnsureSpeechRecognitionInstances();
            speechToTextByRENLANOR.SetEditDictionary();
            // Iterates a ToArray snapshot, so sessions added or removed during the loop do not
            // affect this pass.
            foreach (var mixerSession in mixerSpeechSessions.Values.ToArray())
            {
                mixerSession.Speech.SetEditDictionary();
            }
        }

        /// <summary>
        /// first and second are passed unchanged to each recognizer; the streaming_edit handler
        /// supplies them from the two halves of a comma-separated rule.
        /// </summary>
        public void SetRealtimeDictionary(string first, string second)
        {
            if (!UsesStandardModeFeatures || mIsDisposed || !IsVisible)
            {
                return;
            }

            EnsureSpeechRecognitionInstances();
            speechToTextByRENLANOR.SetRealtimeDictionary(first, second);
            foreach (var mixerSession in mixerSpeechSessions.Values.ToArray())
            {
                mixerSession.Speech.SetRealtimeDictionary(first, second);
            }
        }

        void SendChatGPT(string remark)
        {
            if (!UsesStandardModeFeatures)
            {
                return;
            }

            // The usage check runs before anything else; when no new request is allowed, the
            // buffered text is discarded and summarization is disabled in the UI.
            var usageLimit = AiUsageLimitService.Check();
            if (!usageLimit.AllowsNewRequest)
            {
                chatGPTString = "";
                AiUsageLimitUi.ShowLimitReachedAndDisableSummarization(this, usageLimit.UsagePercentText);
                return;
            }

            // Hard upper bound on the characters in one request; the lower bound comes from
            // usageLimit.InputLimit. Example: 2,000 buffered plus a 600-character remark gives
            // 2,600, which is sent if the threshold is at most 2,600; 3,100 would clear the buffer
            // instead.
            const int InputLimit = 2999;
            // Remarks containing the same marker text that a summary result must contain are
            // ignored, so summaries sent back through the transport are not fed in again.
            if (!remark.Contains("AI要約結果"))
            {
                if (remark.StartsWith("⌨\uFE0F"))
                {
                    remark = remark.Replace("⌨\uFE0F", "");
                }

                // Counts UTF-16 characters; buffered remarks include their trailing newlines.
                var count = chatGPTString.Count() + remark.Count();
                if (count >= usageLimit.InputLimit && count <= InputLimit)
                {
                    // Usage is counted when the request is started, not when it succeeds.
                    AiUsageLimitService.Increment();

                    // The buffer is cleared and the user and meeting are captured before the
                    // background work, so later remarks start a fresh batch.
                    var request = chatGPTString + remark;
                    chatGPTString = "";
                    var summaryUser = AppContext.User;
                    var summaryMeetingId = meetingId;
                    BackgroundThreadHelper.Start(() =>
                    {
                        var result = ChatGPTManage.RequestChatGPTResult(request);
                        Dispatcher.BeginInvoke(() =>
                        {
                            // The result is dropped if the panel was disposed or hidden, or if the
                            // signed-in user or meeting changed while the request ran.
                            if (mIsDisposed || !IsVisible || !ReferenceEquals(summaryUser, AppContext.User)
                                || !string.Equals(summaryMeetingId, meetingId, StringComparison.Ordinal))
                            {
                                return;
                            }

                            var SummaryResult = ChatGPTManage.CompleteMiniSummary(result);
                            // Only a non-blank result that carries the marker is sent, and only
                            // while the transport is connected.
                            if (!string.IsNullOrWhiteSpace(SummaryResult)
                                && SummaryResult.Contains("AI要約結果")
                                && meetingTransport.IsConnected)
                            {
                                var lang = ZalreLia.Speech.LanguageDetection.LangDetection.GetCode2(SummaryResult);
                                meetingTransport.SendRemark("", SummaryResult, lang, 0, System.DateTime.Now, (int)CaptionType.Summary, false, "", null, "");
                            }
                        });
                    });
                    return;
                }

                // Past the hard limit, the buffer and the current remark are both discarded and
                // the user is notified.
                if (count > InputLimit)
                {
                    chatGPTString = "";
                    ChatGPTManage.NotifyMiniSummaryInputLimit();
                    return;
                }

                // Below the threshold, the remark is appended with a newline and waits for later
                // remarks.
                chatGPTString += $"{remark}\n";
            }
        }

        private void MessageContentTypeEditRemark(JObject data)
        {
            // Parse may return null for a malformed payload; ReceiveRemarkUpdate ignores that
            // case.
            ReceiveRemarkUpdate(ReceivedRemarkUpdate.Parse(data.SelectToken("message.content.data") as JObject, isTranslation: false));
        }

        /// <summary>
        /// Applies the edit to a clone and hands the clone to SetDisplayEditMessage, so the stored
        /// message object is not mutated here.
        /// </summary>
        private void ApplyReceivedRemarkEdit(ZalreLia.Models.DisplayMessage message, ReceivedRemarkUpdate update)
        {
            // The subtitle editor observer sees every edit, even one that matches neither branch
            // below.
            ObserveSubtitleEditorSummaryEdit(update.RemarkId, update.Text);

            var current = message.Clone();
            current.isGptEdit = update.IsGptEdit;
            var language = update.Language;
            // An edit in the message's own source language replaces both the displayed and the raw
            // content.
            if (update.EditsSource(NormalizeReceivedRemarkLanguage(GetMessageSourceLanguage(message))))
            {
                current.EditRemark = true;
                current.Content = update.Text;
                current.RawContent = update.Text;
                SetDisplayEditMessage(current);
            }
            else if (!IsLocalMixerFinal(message)
                && GetEffectiveRecordingSetting().IsTranslationEnable
                && IsSameSocketLanguage(language, message.RawTranslateLanguage.GetSocketLang()))
            {
                current.EditRemark = true;
                current.TranslateContent = update.Text;
                current.RawTranslateLanguage = getLangEnumesForString(language);
                current.IsTranslationDisplayReady = true;
                SetDisplayEditMessage(current);
            }
        }


        /// <summary>
        /// The payload is read dynamically; a missing key throws and is only logged.
        /// </summary>
        private void MessageContentTypeEditDebug(dynamic data)
        {
            try
            {
                dynamic contentData = data["message"]["content"]["data"];

                // Runs synchronously on the UI thread, so the removal or restore finishes before
                // this handler returns.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    string? type = contentData["type"].ToString();
                    int remarkId = contentData["id"];

                    // Only type "4" (clear) and type "0" (restore) act; every other type is
                    // ignored.
                    switch (type)
                    {
                        case "4":
                            ClearMessageSelected(remarkId);
                            break;
                        case "0":
                            RestoreMessageSelected(remarkId);
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        public void ClearMessageSelected(int remarkId)
        {
            // The message is cached before removal so that a later restore can find it; the lock
            // keeps the main list and the secondary panels consistent.
            lock (lockObject)
            {
                CacheDeletedMessage(remarkId);
                RemoveMessageByRemarkId(meetingMessageStore.Messages, remarkId);
                RemoveMessageFromSecondaryPanels(remarkId);
            }

            // Runs outside the lock.
            ObserveSubtitleEditorDeletion(remarkId);
        }

        private void RestoreMessageSelected(int remarkId)
        {
            lock (lockObject)
            {
                // Restores only a message that was cached by an earlier deletion and is not
                // already back in the main list, so repeated restores do not duplicate it.
                if (!deletedMessagesByRemarkId.TryGetValue(remarkId, out var message))
                {
                    return;
                }

                if (PanelStreamMessageCollectionHelper.ContainsRemarkId(meetingMessageStore.Messages, remarkId))
                {
                    return;
                }

                // A clone is inserted, leaving the cached copy unchanged for any later delete and
                // restore.
                var restoredMessage = message.Clone();
                InsertMessageByDateTime(restoredMessage);
                RestoreMessageToSecondaryPanels(restoredMessage);
            }

            // Scrolling is requested after the lock is released, and only when auto-scroll is on.
            if (meetingMessageStore.Messages.Count > 0 && AutoScroll)
            {
                RequestAutoScroll();
            }
        }
        private void CacheDeletedMessage(int remarkId)
        {
            // Takes the last message with this remark ID; if none exists, any earlier cached copy
            // is kept.
            var message = PanelStreamMessageCollectionHelper.FindLastByRemarkId(meetingMessageStore.Messages, remarkId);
            if (message is not null)
            {
                deletedMessagesByRemarkId[remarkId] = message.Clone();
            }
        }


        void MessageContentTypeAnalyticsBroadcast(JObject data)
        {
            try
            {
                var info = data.SelectToken("message.content.data.content");

                // Payloads without a data object are ignored.
                var realtimeEditingPayload = info?["data"] as JObject;
                if (realtimeEditingPayload is null)
                {
                    return;
                }

                var eventType = (string)info!["type"]!;

                if (eventType == "select_start")
                {
                    SetRemoteEditingState(realtimeEditingPayload, true);
                }
                else if (eventType == "select_end")
                {
                    SetRemoteEditingState(realtimeEditingPayload, false);
                }
                else if (eventType == "streaming_edit")
                {
                    // Dictionary rules are applied only when user_code is a string and
                    // replace_words is an array.
                    if (realtimeEditingPayload["user_code"] is { Type: JTokenType.String })
                    {
                        if (realtimeEditingPayload["replace_words"] is JArray replaceRules)
                        {
                            // The user is captured now so that deferred work can be abandoned if a
                            // different account signs in before it runs.
                            var signedInUser = AppContext.User;
                            if (!IsSignedInAccount((string?)realtimeEditingPayload["user_code"]))
                            {
                                return;
                            }

                            RunReceivedRemarkUpdate(() =>
                            {
                                if (!ReferenceEquals(signedInUser, AppContext.User))
                                {
                                    return;
                                }

                                foreach (string value in replaceRules.Values<string>())
                                {
                                    // Each rule is split on commas, and its first two pieces are
                                    // passed on as one replacement pair.
                                    var splitted = value.Split(',');
                                    SetRealtimeDictionary(splitted![0], splitted![1]);
                                }
                            });
                        }

                    }

                }

            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        private void SetRemoteEditingState(dynamic info, bool isEditing)
        {
            // Events from the local user are ignored because the local editor already knows its
            // own state.
            int remarkId = info["remark_id"];

            if (info["user_code"].ToString() == AppContext.User.UserCode)
            {
                return;
            }

            // The lock is taken on the UI thread, as elsewhere, so a UI thread waiting for it
            // cannot block this Invoke.
            Application.Current.Dispatcher.Invoke(() =>
            {
                lock (lockObject)
                {
                    // The lookup runs under the lock; a remark that is not in the list leaves the
                    // state untouched.
                    int index = PanelStreamMessageCollectionHelper.IndexOfLastByRemarkId(meetingMessageStore.Messages, remarkId);

                    if (index == -1) return;
                    // Writes only when the flag actually changes, which avoids redundant updates.
                    if (meetingMessageStore.Messages[index].Editing != isEditing)
                    {
                        meetingMessageStore.Messages[index].Editing = isEditing;
                    }
                }
            });
        }

        private void MessageContentTypePutTranslated(JObject data)
        {
            // Accepts two payload shapes: data nested under message.content, or a bare top-level
            // data object when there is no message key.
            JObject? translationPayload = data.SelectToken("message.content.data") as JObject;
            if (translationPayload is null && data["message"] is null)
            {
                translationPayload = data["data"] as JObject;
            }

            // A translation update must carry an order value, unlike an edit.
            ReceiveRemarkUpdate(ReceivedRemarkUpdate.Parse(translationPayload, isTranslation: true));
        }

        private void ReceiveRemarkUpdate(ReceivedRemarkUpdate? update)
        {
            // An empty language is accepted, but a non-empty one must be a known language.
            if (update == null ||
                (update.Language.Length != 0 && !ReceivedRemarkUpdate.IsKnownLanguage(update.Language)))
            {
                return;
            }

            RunReceivedRemarkUpdate(() =>
            {
                // Looks in the stored messages first, then in the summaries.
                var message = FindStoredMessageByRemarkId(update.RemarkId)
                    ?? PanelStreamMessageCollectionHelper.FindLastByRemarkId(meetingMessageStore.Summaries, update.RemarkId);

                // A missing message also fails this check, because a null Status is not Final; the
                // update is then held until the remark becomes Final.
                if (message?.Status != MessageStatusEnum.Final)
                {
                    pendingRemarkUpdates.Remember(update);
                    return;
                }

                ApplyReceivedRemarkUpdate(message, update);
            });
        }

        private void ApplyPendingRemarkUpdates(ZalreLia.Models.DisplayMessage message)
        {
            // Replays only for a Final message with a positive remark ID.
            if (message?.Status != MessageStatusEnum.Final || message.RemarkID <= 0)
            {
                return;
            }

            var sourceLanguage = NormalizeReceivedRemarkLanguage(GetMessageSourceLanguage(message));
            // Takes the held updates for this remark and its normalized source language, then
            // applies them in order.
            foreach (var update in pendingRemarkUpdates.Take(message.RemarkID, sourceLanguage))
            {
                ApplyReceivedRemarkUpdate(message, update);
            }
        }
    }
}
