/*
 * Applies mixer, translation, font and colour display rules to the stored meeting messages, and
 * forwards subtitle editor recognition and publish events. ReDisplayMessages changes messages
 * under lockObject, inside an allDisplayOperations Start/Finish pair. Editor callbacks check the
 * session, queue work on the Dispatcher at Background priority and check the session again there,
 * because it can be replaced before the queued work runs. Script-page refreshes and
 * interim-message removal walk this panel's message store and each secondary panel's SubMessages.
 * The summary button runs usage, network, token and user checks before a cancellable fetch,
 * summarise and save flow, and closing the panel clears queued translation speech before stopping
 * any active playback.
 */
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using ZalreLia.Audio.Mixer;
using ZalreLia.Contanst;
using ZalreLia.Controls;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services.AI;
using ZalreLia.Services.Meetings;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.MultiWindow;
using ZalreLia.UI.Shared;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace ZalreLia
{
    /// <summary>
    /// 詳細表示パネルのオブジェクトクラス
    /// </summary>
    public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend, IDisposable, ITranscriptionBoardLifecycle, ITranscriptionBoardSettingsTarget, ITranscriptionBoardDialogHost, ITranscriptionBoardMeetingDialogHost, ITranscriptionBoardDictionaryTarget, ITranscriptionBoardAlternativeTextTarget, ITranscriptionBoardMessageEditingTarget
    {
        /// <summary>
        /// Counts the re-display passes of ReDisplayMessages: Start opens a pass and Finish closes it.
        /// GetDisplayCount is the number of passes started, which a message's SubtitleDisplayCount is
        /// compared with.
        /// </summary>
        private sealed class DisplayPassCounter
        {
            private int started;
            private int open;
            internal void Start() { Interlocked.Increment(ref started); Interlocked.Increment(ref open); }
            internal void Finish() => Interlocked.Decrement(ref open);
            internal int GetDisplayCount() => Volatile.Read(ref started);
        }

        private readonly DisplayPassCounter allDisplayOperations = new();
        private DisplayPassCounter displayCount => allDisplayOperations;

        /// <summary>
        /// The board shows mixer inputs while the mixer startup mode is active for the signed-in user.
        /// </summary>
        private bool IsMixerDisplay() => ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Mixer);

        /// <summary>
        /// メッセージを再表示する
        /// </summary>
        /// <param name="isTranslate">翻訳対象の是非</param>
        public void ReDisplayMessages(bool? isTranslate)
        {
            // Start is paired with Finish in the finally block, so the bracket is closed even when
            // applying a display setting throws.
            allDisplayOperations.Start();
            try
            {
                // These values are read once, so every message in this pass is judged against the
                // same count, user, profile and mixer state; AppContext.User is assumed non-null
                // here.
                var displayCountValue = displayCount;
                var owner = AppContext.User!;
                var profile = MultiWindowProfile;
                var mixer = IsMixerDisplay();
                var inputs = GetDisplayRecordingSetting().Mixer?.GetDisplayInputs() ?? [];
                // Each input is paired with its slot, which is UiSlot or, when that is null, its
                // list position; a null SelectedMixerInputs keeps every input. Example: UiSlot
                // values null and 5 give slots 0 and 5, and SelectedMixerInputs {5} keeps only the
                // second.
                var selected = inputs
                    .Select((value, index) => (value, slot: value.UiSlot ?? index))
                    .Where(x => profile.SelectedMixerInputs == null || profile.SelectedMixerInputs.Contains(x.slot))
                    .ToArray();

                // Recomputes one message's display state: first its mixer input and appearance,
                // then its translation settings, fonts and colours, in that order, because later
                // steps read what earlier ones set.
                void ApplyDisplaySetting(DisplayMessage message)
                {
                    var defaultRecording = GetDisplayRecordingSetting();
                    if (mixer)
                    {
                        // Only a message that resolves to a slot, and whose slot matches a current
                        // input, gets MixerInputSlot and mixer appearance; other messages keep
                        // their existing mixer fields.
                        if (MultiWindowDisplayPolicy.InputSlot(message, owner.UserCode, inputs) is int slot)
                        {
                            var input = inputs
                                .Select((value, index) => (value, slot: value.UiSlot ?? index))
                                .FirstOrDefault(x => x.slot == slot).value;
                            if (input != null)
                            {
                                message.MixerInputSlot = slot;
                                if (input.Kind == MixerInputKind.Participant && !message.IsOperatorSummary)
                                {
                                    var targetMixer = MixerLanguageCatalog.Target(
                                        input,
                                        AppContext.Settings.RecordingSetting.IsTranslationEnable,
                                        AppContext.Settings.RecordingSetting.TranslationLang);
                                    // A stored translation into a language other than this
                                    // participant input's target is dropped and marked not ready,
                                    // so the wrong-language text is not shown.
                                    if (targetMixer != null && (int)message.RawTranslateLanguage != targetMixer.Value)
                                    {
                                        message.TranslateContent = null;
                                        message.IsTranslationDisplayReady = false;
                                    }
                                }
                                MixerMessageAppearance.Apply(
                                    message,
                                    input,
                                    AppContext.Settings.RecordingSetting.IsTranslationEnable,
                                    AppContext.Settings.RecordingSetting.TranslationLang);
                            }
                        }
                    }

                    // A secondary panel with its own translation override, or any non-mixer
                    // display, takes the secondary setting path; otherwise values already on the
                    // message are kept and only missing ones are filled from the recording
                    // setting.
                    if ((!IsPrimaryPanel && profile.IsTranslationEnable != null) || !mixer)
                    {
                        ApplySecondaryDisplaySetting(message, defaultRecording);
                    }
                    else
                    {
                        message.DisplayIsTranslationEnable ??= defaultRecording.IsTranslationEnable;
                        message.DisplayTranslationLang ??= defaultRecording.TranslationLang;
                        // Only-translate takes the panel profile first, then the message's own
                        // value, then the recording default.
                        message.DisplayIsOnlyTranslate = profile.IsOnlyTranslate ?? message.DisplayIsOnlyTranslate ?? defaultRecording.IsOnlyTranslate;
                    }
                    ApplySubtitleScriptPresentation(message);

                    // A secondary panel that sets its own font sizes clears the mixer text size,
                    // so the mixer size no longer applies there; the font-name check below does
                    // the same for the mixer font.
                    if (!IsPrimaryPanel && (profile.FontSize != null || profile.TranslateFontSize != null))
                    {
                        message.MixerTextSize = null;
                    }
                    if (!IsPrimaryPanel && (!string.IsNullOrWhiteSpace(profile.Font) || !string.IsNullOrWhiteSpace(profile.TranslateFont)))
                    {
                        message.MixerTextFont = null;
                    }
                    message.DisplayIsLanguageFlagVisible = defaultRecording.IsLanguageFlagVisible;
                    ApplyMessageDisplayColor(message);
                    if (message.MixerTextBrush != null)
                    {
                        // A mixer brush is copied to both the original and translated text colours
                        // before ApplyMultiWindowTextColors runs, so the multi-window colours can
                        // still replace it.
                        message.PanelTextColor = message.PanelTranslateTextColor = message.MixerTextBrush;
                    }
                    ApplyMultiWindowTextColors(message);
                    // Script text colour is applied only to messages that got a mixer slot in
                    // mixer mode.
                    if (mixer && message.MixerInputSlot != null)
                    {
                        ApplySubtitleScriptTextColor(message);
                    }
                }

                // Decides whether a message's translation must be redone for this panel. For a
                // mixer participant's non-summary message, the target is the secondary panel's
                // override language (or none when the override disables translation), otherwise
                // the catalog target; a non-null target means refresh.
                bool NeedsTranslationRefresh(DisplayMessage message)
                {
                    var panel = MultiWindowProfile;
                    var input = AppContext.Settings.RecordingSetting.Mixer?.GetDisplayInputs()
                        .FirstOrDefault(input => input.Kind == MixerInputKind.Participant && input.ParticipantUserCode == message.UserCode);
                    if (mixer && input != null && !message.IsOperatorSummary)
                    {
                        int? target = !IsPrimaryPanel && panel != null && panel.IsTranslationEnable != null
                            ? (panel.IsTranslationEnable == true ? panel.TranslationLang : null)
                            : MixerLanguageCatalog.Target(input, AppContext.Settings.RecordingSetting.IsTranslationEnable, AppContext.Settings.RecordingSetting.TranslationLang);
                        return target != null;
                    }
                    // Outside that case only a secondary panel with translation switched on can
                    // need a refresh.
                    if (IsPrimaryPanel || panel?.IsTranslationEnable != true)
                    {
                        return false;
                    }
                    var isTranslationEnable = message.DisplayIsTranslationEnable ?? AppContext.Settings.RecordingSetting.IsTranslationEnable;
                    var translationLang = message.DisplayTranslationLang ?? AppContext.Settings.RecordingSetting.TranslationLang;
                    // A translated message needs a refresh only when its language differs from the
                    // panel's; an untranslated one always does.
                    if (isTranslationEnable)
                    {
                        return translationLang != panel.TranslationLang.GetValueOrDefault();
                    }
                    return true;
                }

                // Gives no slot in non-mixer mode; otherwise it resolves against the live mixer
                // inputs, falling back to the inputs captured at the start.
                int? InputSlotOf(DisplayMessage message)
                {
                    if (!mixer)
                    {
                        return null;
                    }
                    return MultiWindowDisplayPolicy.InputSlot(message, owner.UserCode, AppContext.Settings.RecordingSetting.Mixer?.GetDisplayInputs() ?? inputs);
                }

                string? SpeakerKeyOf(DisplayMessage message)
                {
                    // A speaker key is produced only when the panel shows names on speaker change
                    // and the display is non-mixer or uses the combined layout; the panel's layout
                    // wins over the recording setting's display mode.
                    if ((MultiWindowProfile?.SpeakerNameOnChangeOnly ?? false)
                        && (!mixer || (MultiWindowProfile.MixerLayout ?? AppContext.Settings.RecordingSetting.Mixer.DisplayMode) == MixerDisplayMode.Integrated))
                    {
                        return MultiWindowDisplayPolicy.SpeakerKey(message, mixer);
                    }
                    return null;
                }

                // Returns the message's position among the selected inputs, or -1 when the value
                // is not a DisplayMessage, has no slot, or its slot was filtered out.
                int SelectedInputIndex(object value)
                {
                    if (value is not DisplayMessage message
                        || MultiWindowDisplayPolicy.InputSlot(message, owner.UserCode, inputs) is not int slot)
                    {
                        return -1;
                    }
                    return Array.FindIndex(selected, x => x.slot == slot);
                }

                bool IsAutoScroll() => AutoScroll;

                lock (lockObject)
                {
                    foreach (var message in meetingMessageStore.Messages)
                    {
                        // Messages whose SubtitleDisplayCount has reached the current display
                        // count are skipped. Example: a count of 3 skips a message at 3 and
                        // re-applies one at 2.
                        if (displayCountValue.GetDisplayCount() <= message.SubtitleDisplayCount)
                        {
                            continue;
                        }

                        ApplyDisplaySetting(message);
                    }
                }
            }
            finally
            {
                allDisplayOperations.Finish();
            }
        }

        private void ApplySubtitleEditorObservation(SubtitleEditorSession session)
        {
            // Queued on the Dispatcher so the collections bound to the UI are changed on the UI
            // thread; nothing is removed unless the session is still current and requires
            // confirmation.
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (!IsSubtitleEditorCurrent(session) || !session.RequireConfirmation)
                {
                    return;
                }
                var selfUserCode = AppContext.User?.UserCode;
                lock (lockObject)
                {
                    // ToList takes a copy first, because removing from the collection while
                    // enumerating it directly would throw.
                    foreach (var message in meetingMessageStore.Messages.Where(message => IsLocalSubtitleInterim(message, selfUserCode)).ToList())
                    {
                        meetingMessageStore.Messages.Remove(message);
                    }
                    // Secondary panels hold their own message copies, so local interim messages
                    // are removed there too; a panel whose SubMessages is null is skipped.
                    foreach (var panel in mainWindow?.GetSecondaryPanelsSnapshot() ?? [])
                    {
                        if (panel.SubMessages != null)
                        {
                            foreach (var message in panel.SubMessages.Where(message => IsLocalSubtitleInterim(message, selfUserCode)).ToList())
                            {
                                panel.SubMessages.Remove(message);
                            }
                        }
                    }
                }
            }, DispatcherPriority.Background);
        }

        /// <summary>
        /// Always returns true; the session check and dispatch happen later on the Dispatcher, so
        /// the caller is not told whether the event was used.
        /// </summary>
        internal bool ObserveSubtitleRecognizing(
            SubtitleEditorSession session,
            int status,
            string userCode,
            string streamId,
            string text,
            string language,
            string userName,
            DateTime spokenAt,
            bool isLocal,
            bool fromLocalRecognition,
            CancellationToken token)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (!IsSubtitleEditorCurrent(session))
                {
                    return;
                }
                // Status 2 forwards the text to the session, status 0 or 1 ends recognizing for
                // that user and stream, and any other status is ignored.
                if (status == 2)
                {
                    session.ObserveRecognizing(userCode, streamId, text, language, userName, spokenAt, isLocal, fromLocalRecognition);
                }
                else if (status == 0 || status == 1)
                {
                    session.EndRecognizing(userCode, streamId);
                }
            }, DispatcherPriority.Background);
            return true;
        }

        /// <summary>
        /// Returns false at once when the session is no longer current; otherwise it reports
        /// acceptance before the queued Dispatcher work runs.
        /// </summary>
        internal bool ObserveSubtitlePublish(int type, int id, string uid, string text, string language, string name, DateTime spokenAt, string streamingId, bool isLocal, string userCode, SubtitleEditorSession session, CancellationToken token)
        {
            if (!IsSubtitleEditorCurrent(session))
            {
                return false;
            }

            // The stream end is promoted before the remark id is checked, so it also happens for
            // types that the session later ignores.
            AppContext.ObservableMessageStore.PromoteStreamEnd(streamingId);

            // For types 0 and 10 the expected id is the panel's remarkID field; when the incoming
            // id differs, that expected id is recorded through MarkMissingRemarkIdSynchronization.
            // Example: remarkID 12 with incoming id 14 marks 12.
            var observedId = type is RemarkTypeEnum.NonRemark or (int)CaptionType.Summary ? remarkID : id;
            if (type is RemarkTypeEnum.NonRemark or (int)CaptionType.Summary && observedId != id)
            {
                MarkMissingRemarkIdSynchronization(observedId);
            }

            _ = Dispatcher.InvokeAsync(() =>
            {
                if (!IsSubtitleEditorCurrent(session))
                {
                    return;
                }
                // Type 0 is forwarded as a published remark and type 10 as a summary; any other
                // type only gets the stream-end promotion above.
                if (type == RemarkTypeEnum.NonRemark)
                {
                    session.ObservePublished(
                        id,
                        uid,
                        text,
                        language,
                        name,
                        spokenAt,
                        streamingId,
                        isLocal,
                        userCode);
                }
                else if (type == (int)CaptionType.Summary)
                {
                    session.ObserveSummary(id, uid, text);
                }
            }, DispatcherPriority.Background);
            return true;
        }

        private void SetMeetingRemarkInterpretationVisibilityVisual(int remarkId, bool hidden)
        {
            // Only messages of this remark id with RemarkType 0 whose hidden state actually
            // differs are changed, and auto-scroll is requested only when at least one changed and
            // the panel is auto-scrolling.
            void ApplyVisibility(PanelStream panel, IEnumerable<DisplayMessage> messages)
            {
                var changed = false;
                foreach (var message in messages.Where(message =>
                             message.RemarkID == remarkId && message.RemarkType == RemarkTypeEnum.NonRemark && message.IsHiddenBySubtitleEditor != hidden).ToArray())
                {
                    message.IsHiddenBySubtitleEditor = hidden;
                    message.NotifyAllPropertiesChanged();
                    changed = true;
                }
                if (changed && panel.AutoScroll)
                {
                    panel.RequestAutoScroll();
                }
            }

            lock (lockObject)
            {
                // Only this panel's store is updated here, under lockObject like the other store
                // changes.
                ApplyVisibility(this, meetingMessageStore.Messages);
            }
        }

        private async void BtnMiniSummary_Click(object sender, RoutedEventArgs e)
        {
            // The checks run in order (usage limit, network, session token, signed-in user), and
            // the first that fails ends the click before any request is made.
            var (isUsable, message, usedCount) = AiUsageLimitService.Check();
            if (!isUsable)
            {
                AiUsageLimitUi.ShowLimitReachedAndDisableSummarization(this, message);
                return;
            }

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                return;
            }
            if (!TokenEx.HasSessionToken())
            {
                mainWindow.OpenAlertTimeout();
                return;
            }
            var user = AppContext.User;
            if (user == null)
            {
                return;
            }

            var requestedMeetingId = meetingId;
            var apiContext = mainWindow.ApiContext;
            // The operation stays valid only while the panel is visible, the app is not exiting,
            // the same user object is signed in and the meeting id is unchanged; ThrowIfObsolete
            // and IsCurrent test this condition after each await.
            var meetingOperation = meetingSummaryOperations.Begin(() =>
                IsVisible && !App.IsAppExitRequested && ReferenceEquals(user, AppContext.User)
                && string.Equals(requestedMeetingId, meetingId, StringComparison.Ordinal));
            using var meetingOperationLease = meetingOperation.TryEnter();
            // When TryEnter gives no lease the click does nothing.
            if (meetingOperationLease == null)
            {
                return;
            }
            // Hiding or closing the panel cancels the request; both handlers are removed in the
            // finally block so they do not outlive this click.
            DependencyPropertyChangedEventHandler cancelStart = (_, args) =>
            {
                if (args.NewValue is false)
                {
                    meetingSummaryOperations.Cancel();
                }
            };
            EventHandler cancelClosing = (_, _) =>
            {
                meetingSummaryOperations.Cancel();
            };
            IsVisibleChanged += cancelStart;
            Closed += cancelClosing;
            CLoading loadingWindow = CLoading.CreateIndependent();
            // The loading window's cancel callback cancels the operation and shows the canceled
            // message only if the same user is still signed in.
            loadingWindow.ShowLoading(this, () =>
            {
                meetingSummaryOperations.Cancel();
                if (ReferenceEquals(user, AppContext.User))
                {
                    PopupHelper.ShowMessage(
                        MiniSummaryResult.Failed(MiniSummaryFailure.Canceled).UserMessage,
                        this);
                }
            });
            try
            {
                var recordList = await MeetingRecordService.FetchAsync(apiContext, user.UserCode, user.Token, requestedMeetingId, meetingOperation.Token);
                meetingOperation.ThrowIfObsolete();
                var result = await ChatGPTManage.RequestSummaryResultAsync(recordList.ToList(), meetingOperation.Token);
                meetingOperation.ThrowIfObsolete();
                // When the result has no text, CompleteMeetingSummary handles it and the save
                // dialog is skipped.
                if (!result.TryGetText(out var summaryText))
                {
                    ChatGPTManage.CompleteMeetingSummary(result);
                    return;
                }

                // The loading window is hidden before the modal save dialog opens.
                loadingWindow.HideImmediately();
                SaveFileDialog dlg = new()
                {
                    DefaultExt = "txt",
                    FileName = $"{meetingId}_{DateTime.Now:yyyyMMdd_HHmm}",
                };
                var ret = dlg.ShowDialog(this);
                // The file is written only if the user confirms and the operation is still current
                // after the dialog; the text is saved as UTF-8 with a trailing newline.
                if (ret == true && meetingOperation.IsCurrent)
                {
                    File.WriteAllText(dlg.FileName, summaryText + Environment.NewLine, Encoding.UTF8);
                }

                // Usage is counted whenever a summary text was received and the operation is still
                // current, even if the user cancels the dialog.
                if (meetingOperation.IsCurrent)
                {
                    AiUsageLimitService.Increment();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                // Other failures are always logged, but the popup is shown only while the
                // operation is still current.
                if (meetingOperation.IsCurrent)
                {
                    PopupHelper.ShowMessage(
                        MiniSummaryResult.Failed(MiniSummaryFailure.ApiFailure).UserMessage,
                        this);
                }
            }
            finally
            {
                // Cleanup runs on every path, including the early return above.
                IsVisibleChanged -= cancelStart;
                Closed -= cancelClosing;
                loadingWindow.HideImmediately();
                loadingWindow.Close();
            }
        }

        private async Task StopTranslationSpeechOnCloseAsync()
        {
            // The queue, the stop flag and the highlight are cleared first, so no queued speech
            // starts and no highlight is left even when nothing is playing.
            _translationSpeechQueue.Clear();
            translationSpeechStoppedByUser = true;
            ClearTranslationSpeechHighlight();
            if (!isTranslationSpeechActive && currentTranslationSpeechRequest == null)
            {
                return;
            }

            try
            {
                // The Azure path cancels the token source before awaiting StopAsync; the other
                // path cancels all pending speech on the local synthesizer.
                if (UseAzureTranslationSpeechProvider())
                {
                    translationSpeechCancellationTokenSource?.Cancel();
                    await GetAzureTextToSpeechService().StopAsync();
                }
                else
                {
                    translationSynth?.SpeakAsyncCancelAll();
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                // After a stop failure the error is logged and speech is finished as stopped by
                // the user, so the queue is dropped and recognition still resumes.
                await FinishTranslationSpeechAsync(stoppedByUser: true);
            }
        }


        /// <summary>
        /// The remark id the board last synchronised with the subtitle editor.
        /// </summary>
        private int remarkID;

        /// <summary>
        /// A published remark whose id differs from the one the board expected is logged, so the gap
        /// can be traced.
        /// </summary>
        private void MarkMissingRemarkIdSynchronization(int remarkId)
            => ClsLog.Warn($"Subtitle editor remark {remarkId} was not synchronised with the board.");
    }
}
