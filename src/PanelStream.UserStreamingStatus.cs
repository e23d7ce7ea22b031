/*
 * Handles one participant status message from the meeting connection and acts on its status
 * string. Statuses "0" and "1" report streaming to the subtitle editor, then mark matching
 * messages in the main store and in every secondary panel as awaiting final text; this runs on the
 * UI dispatcher under lockObject. Status "2" builds a Recording DisplayMessage from the interim
 * text, with a language indicator, server time, dictionary flag and an optional translation, and
 * passes it to SetDisplayMessage. Status "3" updates the typing flag of matching participants and
 * refreshes the typing display.
 */
using Microsoft.CognitiveServices.Speech;
using Microsoft.CSharp.RuntimeBinder;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services.Meetings;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.Panels;
using ZalreLia.UI.Shared;
using static ZalreLia.Models.ParticipantsMeetingCommonModel;

namespace ZalreLia
{
    /// <summary>
    /// PanelStream.xaml の相互作用ロジック
    /// </summary>
    public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend, IDisposable, ITranscriptionBoardLifecycle, ITranscriptionBoardSettingsTarget, ITranscriptionBoardDialogHost, ITranscriptionBoardMeetingDialogHost, ITranscriptionBoardDictionaryTarget, ITranscriptionBoardAlternativeTextTarget, ITranscriptionBoardMessageEditingTarget
    {
        #region MessageContentTypeUpdateStatusUser
        /// <summary>
        /// Expects data["message"]["content"]["data"] to exist; if any step of that path is
        /// missing, the exception is caught and logged below.
        /// </summary>
        void MessageContentTypeUpdateStatusUser(dynamic data)
        {
            try
            {
                var paramUser = data["message"]["content"]["data"];
                // The status is compared as a string, so a value other than "0" to "3" only
                // reaches the remark-order step below and nothing else.
                var status = paramUser["status"].ToString();

                string userCode = GetDynamicStringValue(paramUser, "user_code");
                // The cast needs paramUser to be a JToken at runtime. The remark order is passed
                // to the transport before any status check, so it is observed for every status,
                // including status 3.
                RemarkOrder? remarkOrder = ReadRemarkOrder((JToken)paramUser, userCode);
                meetingTransport.ObserveRemarkOrder(remarkOrder);

                if (status == "0" || status == "1")
                {
                    // stream_id takes priority, and result_id is used only when stream_id is
                    // blank.
                    string resultId = GetDynamicStringValue(paramUser, "stream_id");
                    if (string.IsNullOrWhiteSpace(resultId))
                    {
                        resultId = GetDynamicStringValue(paramUser, "result_id");
                    }

                    // For the signed-in account the editor always gets resultId. For other users
                    // it gets the remark order's Value when there is one, and falls back to
                    // resultId when the remark order is null.
                    string editorResultId = (IsSignedInAccount(userCode) ? null : remarkOrder?.Value) ?? resultId;
                    // int.Parse cannot fail here because this branch only runs for "0" or "1".
                    ObserveSubtitleEditorStreaming(
                        null,
                        int.Parse(status),
                        null,
                        editorResultId,
                        userCode,
                        null,
                        DateTime.Now);

                    // Invoke waits for the UI thread, and the lock keeps these changes apart from
                    // other code that uses lockObject on the same collections. The stores are
                    // keyed by resultId, not by editorResultId.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        lock (lockObject)
                        {
                            PanelStreamMessageCollectionHelper.MarkAwaitingFinal(
                                meetingMessageStore.Messages,
                                userCode,
                                resultId,
                                remarkOrder);

                            // When mainWindow is null, an empty array is used, so only the main
                            // store gets marked.
                            foreach (var secPanel in mainWindow?.GetSecondaryPanelsSnapshot()
                                ?? Array.Empty<PanelStream>())
                            {
                                PanelStreamMessageCollectionHelper.MarkAwaitingFinal(
                                    secPanel.SubMessages,
                                    userCode,
                                    resultId,
                                    remarkOrder);
                            }
                        }
                    });
                }
                else if (status == "2")
                {
                    string contentText = paramUser["content"]?.ToString() ?? string.Empty;
                    // Blank interim text is dropped, so no empty Recording message is shown.
                    if (string.IsNullOrWhiteSpace(contentText))
                    {
                        return;
                    }
                    string resultId = GetDynamicStringValue(paramUser, "stream_id");
                    if (string.IsNullOrWhiteSpace(resultId))
                    {
                        resultId = GetDynamicStringValue(paramUser, "result_id");
                    }
                    if (string.IsNullOrWhiteSpace(resultId))
                    {
                        // The third fallback finds an earlier id for this user and text when the
                        // message has neither id.
                        resultId = GetCachedStreamingResultId(userCode, contentText);
                    }
                    if (!remarkOrder.HasValue && IsSignedInAccount(userCode))
                    {
                        // For the user's own account without a remark order, the order recorded
                        // when that result was sent is used instead.
                        remarkOrder = meetingTransport.GetSentStreamingRemarkOrder(resultId);
                    }
                    string streamingLanguage = ResolveStreamingLanguage(paramUser, userCode);
                    bool hasServerMessageTime;
                    // The cast needs the whole message to be a JObject. hasServerMessageTime is
                    // true only when the time came from the message itself.
                    var socketTimeValue = ParseStreamingMessageTime((JObject)data, out hasServerMessageTime);
                    DisplayMessage dispMessage = new DisplayMessage()
                    {
                        UserCode = userCode,
                        RecognitionResultId = resultId,
                        WebSocketRemarkOrder = remarkOrder,
                        UserName = "Test",
                        AutoCorrectColor = AppContext.Settings.StreammingPanelProperties.TextBrush,
                        isAutoCorrect = "Collapsed",
                        isDiarization = GetEffectiveRecordingSetting().IsDiarization ? "Hidden" : "Collapsed",
                        Content = AppendStreamingIndicator(contentText, streamingLanguage),
                        RawContent = contentText,
                        RawLanguage = streamingLanguage,
                        IsTranslationDisplayReady = false,
                        Status = MessageStatusEnum.Recording,
                        DateTime = socketTimeValue,
                        HasServerMessageTime = hasServerMessageTime,
                    };
                    dispMessage.HasDictionaryHit = TryGetStreamingDictionaryHit(paramUser, dispMessage.UserCode);
                    ApplyDisplayModeMessageLayout(dispMessage);
                    var translationSetting = GetEffectiveRecordingSetting();
                    if (translationSetting.IsTranslationEnable && ShouldReadStreamingTranslationFromMessage)
                    {
                        string translationLangText = EnumEx.GetSocketLang(translationSetting.TranslationLang);
                        dynamic translatedRaw = GetDynamicStringValue(paramUser, translationLangText);
                        // A translation is kept only if it is non-blank and differs from the
                        // source after trimming, compared ordinally. For example, content "Hello "
                        // with translation "Hello" is dropped.
                        if (!string.IsNullOrWhiteSpace(translatedRaw)
                            && !string.Equals(translatedRaw.Trim(), contentText.Trim(), StringComparison.Ordinal))
                        {
                            dispMessage.TranslateContent = translatedRaw;
                            dispMessage.RawTranslateLanguage = (LangEnumes)translationSetting.TranslationLang;
                        }
                    }
                    SetDisplayMessage(dispMessage);
                }
                else if (status == "3")
                {
                    // A missing or empty content field means the user has stopped typing.
                    var isTyping = paramUser["content"] != null && !string.IsNullOrEmpty(paramUser["content"].ToString());

                    // Every participant with this user code is updated, not just the first one.
                    participants.ForEach(participant =>
                    {
                        if (participant.user_code == userCode)
                        {
                            participant.isTyping = isTyping;
                        }
                    });

                    ShowTyping();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a malformed message ends only this call.
                ClsLog.Error(ex);
            }
        }
        #endregion
    }
}
