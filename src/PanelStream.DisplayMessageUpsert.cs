/*
 * Takes incoming transcript messages and shows them in this window, keeping them in order and
 * copying them to secondary panels; edits arriving later are applied the same way, and a user can
 * also edit a caption in place. Everything runs on the UI dispatcher. Display messages are first
 * filtered (late interims, empty content, and local interims that need confirmation), then given
 * colours, mixer presentation and avatars. They are then upserted into
 * `meetingMessageStore.Messages` under `lockObject`, and a fresh copy is upserted into each
 * secondary panel's `SubMessages`. Row updates merge into the existing object and reorder the
 * collection only when a sort key or the status changed. The in-place editor records its grid,
 * panel, text block and edit panel in fields so that a later click or cancel can tear it down.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Google.Protobuf;
using ZalreLia.Audio.Mixer;
using ZalreLia.Contanst;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services.Meetings;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.Panels;
using ZalreLia.UI.Shared;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalreLia.Controls;
using ZalreLia.Properties;
using PopupControl = ZalreLia.UI.Shared.PopupHelper;
using Timer = System.Timers.Timer;
using JsonSerializer = System.Text.Json.JsonSerializer;
using JsonException = System.Text.Json.JsonException;
using JsonElement = System.Text.Json.JsonElement;

namespace ZalreLia {
    public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend, IDisposable, ITranscriptionBoardLifecycle, ITranscriptionBoardSettingsTarget, ITranscriptionBoardDialogHost, ITranscriptionBoardMeetingDialogHost, ITranscriptionBoardDictionaryTarget, ITranscriptionBoardAlternativeTextTarget, ITranscriptionBoardMessageEditingTarget {
        /// <summary>
        /// The in-place caption editor that is open: its panel, the row grid it was added to, the
        /// caption panel and the caption text hidden while editing.
        /// </summary>
        private StackPanel editingMainPnl;
        private Grid editingMessageGrid;
        private StackPanel editingMessagePnl;
        private OutlinedTextBlock editingOutlinedTextBlock;


        /// <summary>
        /// Entry point for every live message. It returns at once on null; otherwise
        /// `Dispatcher.Invoke` runs all work synchronously on the UI thread and blocks the caller
        /// until that work finishes. This is needed because the collections changed below are bound
        /// to the UI.
        /// </summary>
        public void SetDisplayMessage(DisplayMessage data) {
            if (data == null) {
                return;
            }

            Application.Current.Dispatcher.Invoke(() => {
                // This check runs before any subtitle-editor bookkeeping, so a message that
                // `IsLateInterim` flags never reaches the editor and never changes a row.
                if (PanelStreamMessageCollectionHelper.IsLateInterim(meetingMessageStore.Messages, data)) {
                    return;
                }

                // The session is read once into a local, so the currency check and the
                // `IsUtteranceHidden` call below use the same session object.
                var captionSession = subtitleEditorSession;
                if (data.Status == MessageStatusEnum.Final &&
                    data.RemarkType == RemarkTypeEnum.NonRemark &&
                    IsSubtitleEditorCurrent(captionSession)) {
                    var recordingMessage = PanelStreamMessageCollectionHelper.FindRecordingMessage(meetingMessageStore.Messages, data);
                    // When no row matches, `recordingMessage?.Status` is null, which is not Final,
                    // so the message is still observed. This gives three cases: no row observes
                    // with a null stream id, a Recording row observes with that row's stream id,
                    // and an already Final row is skipped.
                    if (recordingMessage?.Status != MessageStatusEnum.Final) {
                        string streamId = recordingMessage?.Status == MessageStatusEnum.Recording
                            ? GetSubtitleEditorStreamId(recordingMessage)
                            : null;
                        ObserveSubtitleEditorMessageWithCorrelation(
                            data,
                            uid: null,
                            correlatedStreamId: streamId);
                    }
                    // The hidden flag is set before the empty-content check, so a Final message
                    // with no text still updates the editor's state even though it is never
                    // displayed.
                    data.IsHiddenBySubtitleEditor = captionSession.IsUtteranceHidden(
                        data.RemarkID);
                }

                if (string.IsNullOrEmpty(data.Content)) {
                    return;
                }

                // Recording interims are always reported to the subtitle editor. The local user's
                // own interims are then withheld from display while confirmation is required.
                if (data.Status == MessageStatusEnum.Recording) {
                    ObserveSubtitleEditorMessage(data);
                    if (IsLocalSubtitleInterim(data, AppContext.User?.UserCode) &&
                        IsSubtitleConfirmationRequired) {
                        return;
                    }
                }

                // These steps change `data` itself before it is stored, so the primary row and
                // every secondary copy made below start from the decorated values.
                ApplyReviewedSpeechOrder(data);
                ApplyMessageDisplayColor(data);
                ApplyMixerMessagePresentation(data);
                ApplyMessageAvatar(data);

                // Only Normal remarks count as speech activity or keyword hits; other remark types
                // are stored without these notifications.
                if (data.RemarkType == RemarkTypeEnum.NonRemark) {
                    NotifyBoardSpeechActivity();
                    NotifyBoardKeyword(data);
                    OnNormalMessageDisplayed();
                }

                // One lock covers the primary upsert and the fan-out to secondary panels, so the
                // panels see messages in the same order as the primary store.
                lock (lockObject) {
                    UpsertMessageInChronologicalOrder(data);

                    // With no main window, the array is empty and only this panel is updated.
                    var secondaryPanels = mainWindow?.GetSecondaryPanelsSnapshot() ?? Array.Empty<PanelStream>();
                    foreach (var panel in secondaryPanels) {
                        // Each panel gets its own new object, so per-panel translation and display
                        // settings never leak into the primary row or into another panel.
                        var incomingMessage = new DisplayMessage();
                        CopyDisplayMessage(incomingMessage, data);
                        // Uses the secondary panel's own recording setting rather than this
                        // panel's; its translation language and display choices can differ.
                        var incomingRecordingSetting = panel.GetEffectiveRecordingSetting();
                        ApplySecondaryDisplaySetting(incomingMessage, incomingRecordingSetting);
                        panel.ApplySecondaryTranslation(
                            incomingMessage,
                            incomingRecordingSetting,
                            force: false,
                            GetSecondaryTranslationLangForIncomingMessage(incomingMessage, incomingRecordingSetting));
                        if (data.RemarkType == RemarkTypeEnum.NonRemark) {
                            panel.NotifyBoardSpeechActivity();
                            panel.NotifyBoardKeyword(incomingMessage);
                        }
                        // Runs on the other panel instance and writes into that panel's
                        // `SubMessages`, not into the primary store.
                        panel.UpsertMessageInChronologicalOrderSub(incomingMessage);
                    }

                    // Pending remark updates are applied only after a Final message is stored.
                    // They target the stored row found by remark id rather than `data`, because an
                    // update may have merged `data` into an existing row.
                    if(data.Status == MessageStatusEnum.Final) {
                        ApplyPendingRemarkUpdates(FindStoredMessageByRemarkId(data.RemarkID));
                    }
                }
                // Scrolls only when auto-scroll is on and at least one row exists.
                if (meetingMessageStore.Messages.Count > 0 && AutoScroll) {
                    RequestAutoScroll();
                }
            });
        }

        /// <summary>
        /// Assigns the text and translation brushes in three layers, each able to overwrite the one
        /// before: account or panel defaults, then language-based colours, then mixer and
        /// multi-window colours for managed messages.
        /// </summary>
        private void ApplyMessageDisplayColor(DisplayMessage data) {
            if (data == null) {
                return;
            }

            AttachSubtitleScriptPresentation(data);
            var panelProperties = GetEffectivePanelProperties();
            // With multi-colour on and a known user code, the source and translation texts both
            // use the same per-account brush. A blank user code falls back to the panel's default
            // brushes.
            if (panelProperties.AllowMultiColor && !string.IsNullOrWhiteSpace(data.UserCode)) {
                var accountBrush = GetAccountDisplayBrush(data.UserCode);
                data.PanelTextColor = accountBrush;
                data.PanelTranslateTextColor = accountBrush;
            }
            else {
                data.PanelTextColor = panelProperties.TextBrush;
                data.PanelTranslateTextColor = panelProperties.TranslateTextBrush;
            }

            ApplyDisplayModeLanguageColors(data);

            // For managed messages, a mixer brush replaces both colours, and multi-window colours
            // are applied last, so they take precedence over everything above.
            if (IsManagedDisplayMessage(data)) {
                if (data.MixerTextBrush != null) {
                    data.PanelTextColor = data.PanelTranslateTextColor = data.MixerTextBrush;
                }

                ApplyMultiWindowTextColors(data);
            }
        }

        /// <summary>
        /// Sets two flags. The first marks source text that is in the translation language; the
        /// second marks translation text that is in the recognition language. When multi-colour is
        /// off, it also swaps colours to follow the language rather than the slot. Both flags are
        /// reset first, so a reused row never keeps stale values; non-Normal remarks leave with
        /// both false and skip the script presentation step.
        /// </summary>
        protected virtual void ApplyDisplayModeLanguageColors(DisplayMessage data) {
            if (data == null) {
                return;
            }

            data.DisplaySourceUsesTranslationFontSize = false;
            data.DisplayTranslationUsesRecognitionFontSize = false;
            if (data.RemarkType != RemarkTypeEnum.NonRemark) {
                return;
            }

            var recordingSetting = GetEffectiveRecordingSetting();
            var panelProperties = GetEffectivePanelProperties();
            var recognitionLanguage = EnumEx.GetSocketLang(recordingSetting.Lang);
            var mappedTranslationLanguage = EnumEx.GetSocketLang(recordingSetting.TranslationLang);
            // Flags are computed only when translation is enabled and its language differs from
            // the recognition language. For example, with recognition in A and translation in B, a
            // message whose raw language is B has its source flagged to use the translation font
            // size.
            var isTranslationLanguageDifferent =
                recordingSetting.IsTranslationEnable && !IsSameSocketLanguage(recognitionLanguage, mappedTranslationLanguage);
            if (isTranslationLanguageDifferent) {
                data.DisplaySourceUsesTranslationFontSize = IsSameSocketLanguage(
                    data.RawLanguage, mappedTranslationLanguage);
                // The translation is taken to be in `RawTranslateLanguage` for translate-only or
                // auto-detect messages, or when the message's translation language differs from
                // its raw language. Otherwise, the translation text is treated as being in the raw
                // language itself.
                var translationDisplayLanguage =
                    data.GetIsOnlyTranslateForDisplay() ||
                    data.GetIsAutoLangDetectForDisplay() ||
                    !IsSameSocketLanguage(
                        EnumEx.GetSocketLang(data.GetTranslationLangForDisplay()),
                        data.RawLanguage)
                        ? EnumEx.GetSocketLang(data.RawTranslateLanguage)
                        : data.RawLanguage;
                data.DisplayTranslationUsesRecognitionFontSize = IsSameSocketLanguage(
                    translationDisplayLanguage, recognitionLanguage);
            }

            // Without multi-colour, the brushes follow the flags. Source text in the translation
            // language gets the translation brush, and translation text in the recognition
            // language gets the main text brush.
            if (!panelProperties.AllowMultiColor) {
                data.PanelTextColor = data.DisplaySourceUsesTranslationFontSize
                    ? panelProperties.TranslateTextBrush
                    : panelProperties.TextBrush;
                data.PanelTranslateTextColor = data.DisplayTranslationUsesRecognitionFontSize
                    ? panelProperties.TextBrush
                    : panelProperties.TranslateTextBrush;
            }

            ApplySubtitleScriptPresentation(data);
        }

        /// <summary>
        /// Hook for derived panels; the base does nothing. It is called for Normal messages after
        /// presentation and before the row is stored.
        /// </summary>
        protected virtual void OnNormalMessageDisplayed() {
        }

        private Brush GetAccountDisplayBrush(string accountCode) {
            return AccountColorPalette.GetAccountBrush(accountCode, GetEffectivePanelProperties());
        }

        /// <summary>
        /// Takes the first participant whose `user_code` matches. The message keeps its current
        /// avatar when no participant matches or that participant has no avatar.
        /// </summary>
        private void ApplyMessageAvatar(DisplayMessage data) {
            var participantInformation = participants.Where(x => x.user_code == data.UserCode).FirstOrDefault();
            if (participantInformation != null && participantInformation.avatar != null) {
                data.Avatar = participantInformation.avatar;
            }
        }

        /// <summary>
        /// Secondary-panel upsert into this panel's `SubMessages`. Unlike the primary path, it
        /// queues no translation speech. Language colours are computed here only on insert; on
        /// update, `UpdateTranscriptRow` recomputes them.
        /// </summary>
        private void UpsertMessageInChronologicalOrderSub(DisplayMessage data) {
            var existingMessage = PanelStreamMessageCollectionHelper.FindRecordingMessage(SubMessages, data);
            if (existingMessage != null) {
                var previousStatus = existingMessage.Status;
                if (UpdateTranscriptRow(SubMessages, existingMessage, data)) {
                    ScheduleTranslationOnlyPromotionIfNeededSub(existingMessage, previousStatus, data);
                }
                return;
            }

            // Runs on the secondary panel instance, so the flags reflect that panel's recording
            // and panel settings.
            ApplyDisplayModeLanguageColors(data);
            InsertMessageByDateTimeSub(data);
            ScheduleTranslationOnlyPromotionForInsertedFinalSub(data);
            // Trimming follows every insert, so the collection stays bounded however long the
            // meeting runs.
            TrimOldMessagesSub();
        }

        private void UpsertMessageInChronologicalOrder(DisplayMessage data) {
            var existingMessage = PanelStreamMessageCollectionHelper.FindRecordingMessage(meetingMessageStore.Messages, data);
            // A Final from the local mixer with no matching row falls back to the latest Final row
            // from the same user with the same mixer result id. A repeated mixer final then merges
            // into that row instead of adding a duplicate.
            if (existingMessage == null &&
                data.Status == MessageStatusEnum.Final &&
                IsLocalMixerFinal(data)) {
                existingMessage = meetingMessageStore.Messages.LastOrDefault(message =>
                    message.UserCode == data.UserCode &&
                    message.Status == MessageStatusEnum.Final &&
                    SameLocalMixerResult(message.RecognitionResultId, data.RecognitionResultId));
            }
            if (existingMessage != null) {
                var previousStatus = existingMessage.Status;
                // Speech and promotion are scheduled only when the row's content was really
                // updated; a Final-to-Final merge returns false and skips them.
                if (UpdateTranscriptRow(meetingMessageStore.Messages, existingMessage, data)) {
                    TryQueueTranslationSpeech(existingMessage);
                    ScheduleTranslationOnlyPromotionIfNeeded(existingMessage, previousStatus, data);
                }
                return;
            }

            // The mute-based suppression is decided only here, on insert. Later updates carry the
            // row's existing value forward. `== true` treats a null `ParticipantInputs` list as
            // not suppressed.
            data.IsMixerParticipantDisplaySuppressed =
                MixerEnabled &&
                data.UserCode != AppContext.User?.UserCode &&
                AppContext.Settings.RecordingSetting.Mixer.ParticipantInputs?.Any(input =>
                    input.Kind == MixerInputKind.Participant &&
                    input.ParticipantUserCode == data.UserCode &&
                    input.Muted) == true;
            InsertMessageByDateTime(data);
            TryQueueTranslationSpeech(data);
            ScheduleTranslationOnlyPromotionForInsertedFinal(data);
            TrimOldMessages();
        }

        /// <summary>
        /// Merges an incoming message into an existing row and keeps the collection ordered. It
        /// returns true only when the row's content was replaced. A row that is already Final only
        /// merges its remark identity with a later Final and reorders if that changed anything,
        /// then returns false.
        /// </summary>
        private bool UpdateTranscriptRow(
            ObservableCollection<DisplayMessage> messages,
            DisplayMessage existing,
            DisplayMessage incoming) {
            var previousStatus = existing.Status;
            if (previousStatus == MessageStatusEnum.Final) {
                if (incoming.Status == MessageStatusEnum.Final &&
                    PanelStreamMessageCollectionHelper.MergeFinalRemarkIdentity(existing, incoming)) {
                    PanelStreamMessageCollectionHelper.ReorderMessages(messages);
                }
                return false;
            }

            var previousDateTime = existing.DateTime;
            var previousRemarkOrder = existing.WebSocketRemarkOrder;
            // The row keeps its own suppression decision: the incoming message is given the
            // existing value before being merged and copied in.
            incoming.IsMixerParticipantDisplaySuppressed = existing.IsMixerParticipantDisplaySuppressed;
            // Missing fields are merged before the copy, so the copy below does not wipe values
            // that only the existing row had.
            MergeMissingDisplayMessageFields(existing, incoming);
            CopyDisplayMessage(existing, incoming);
            var incomingRemarkOrder = incoming.WebSocketRemarkOrder;
            // Applies only when the update has neither a server remark order nor a server time. If
            // the helper says the row should keep its place and there is no reviewed utterance
            // number, the old `DateTime` is restored, so the copied timestamp cannot move the row.
            if (!incomingRemarkOrder.HasValue && !incoming.HasServerMessageTime) {
                var isLastDisplayedMessage = ReferenceEquals(existing, messages.LastOrDefault());
                var keepCurrentPosition = ShouldKeepLatestMessagePosition(
                    previousStatus,
                    incoming.Status,
                    isLastDisplayedMessage);
                if (!incoming.ReviewedUtteranceNumber.HasValue && keepCurrentPosition) {
                    existing.DateTime = previousDateTime;
                }
            }
            // Transparent display panels skip the language-colour recomputation on update.
            if (this is not PanelTransparentDisplay) {
                ApplyDisplayModeLanguageColors(existing);
            }
            // Raised once, after every field change, so bindings refresh with a consistent row.
            existing.NotifyAllPropertiesChanged();

            var dateTimeChanged = existing.DateTime != previousDateTime;
            incomingRemarkOrder = existing.WebSocketRemarkOrder;
            // The order counts as changed when its presence differs or both values exist and
            // differ. For example, null to 5 changes, 5 to 5 does not, and 5 to 7 does.
            var remarkOrderChanged = incomingRemarkOrder.HasValue != previousRemarkOrder.HasValue ||
                (incomingRemarkOrder.HasValue &&
                 incomingRemarkOrder.GetValueOrDefault() != previousRemarkOrder.GetValueOrDefault());
            // Reordering happens only when a sort key or the status actually changed, which avoids
            // resorting on every interim update.
            if (dateTimeChanged || existing.Status != previousStatus || remarkOrderChanged) {
                PanelStreamMessageCollectionHelper.ReorderMessages(messages);
            }
            return true;
        }

        private void InsertMessageByDateTime(DisplayMessage data) {
            PanelStreamMessageCollectionHelper.InsertByDateTime(meetingMessageStore.Messages, data);
        }

        private void InsertMessageByDateTimeSub(DisplayMessage data) {
            PanelStreamMessageCollectionHelper.InsertByDateTime(SubMessages, data);
        }

        private void TrimOldMessages() {
            PanelStreamMessageCollectionHelper.TrimOldMessages(meetingMessageStore.Messages);
        }

        private void TrimOldMessagesSub() {
            PanelStreamMessageCollectionHelper.TrimOldMessages(SubMessages);
        }

        private static bool ShouldKeepLatestMessagePosition(
            MessageStatusEnum previousStatus,
            MessageStatusEnum incomingStatus,
            bool wasLatestMessage) {
            return PanelStreamMessageCollectionHelper.ShouldKeepLatestMessagePosition(
                previousStatus, incomingStatus, wasLatestMessage);
        }

        private static void CopyDisplayMessage(DisplayMessage target, DisplayMessage source) {
            PanelStreamMessageCollectionHelper.CopyDisplayMessage(target, source);
        }

        public void CopyDisplayMessageExceptEmoji(DisplayMessage target, DisplayMessage source) {
            PanelStreamMessageCollectionHelper.CopyDisplayMessageExceptEmoji(target, source);
        }

        private static void MergeMissingDisplayMessageFields(DisplayMessage existing, DisplayMessage incoming) {
            PanelStreamMessageCollectionHelper.MergeMissingDisplayMessageFields(existing, incoming);
        }

        private void ScheduleTranslationOnlyPromotionIfNeeded(
            DisplayMessage target,
            MessageStatusEnum previousStatus,
            DisplayMessage incoming) {
            // The scheduler gets the primary collection plus callbacks. Auto-scroll is passed as a
            // lambda, so it is read at the moment the scheduler acts, not at the moment of
            // scheduling.
            PanelStreamTranslationPromotionScheduler.ScheduleForUpdatedMessage(
                meetingMessageStore.Messages,
                target,
                previousStatus,
                incoming,
                TryQueueTranslationSpeech,
                () => AutoScroll,
                RequestAutoScroll);
        }

        private void ScheduleTranslationOnlyPromotionIfNeededSub(
            DisplayMessage target,
            MessageStatusEnum previousStatus,
            DisplayMessage incoming) {
            // Same scheduling as the primary path, but against this panel's `SubMessages`.
            PanelStreamTranslationPromotionScheduler.ScheduleForUpdatedMessage(
                SubMessages,
                target,
                previousStatus,
                incoming,
                TryQueueTranslationSpeech,
                () => AutoScroll,
                RequestAutoScroll);
        }

        private void ScheduleTranslationOnlyPromotionForInsertedFinal(DisplayMessage message) {
            PanelStreamTranslationPromotionScheduler.ScheduleForInsertedFinal(
                meetingMessageStore.Messages,
                message,
                TryQueueTranslationSpeech,
                () => AutoScroll,
                RequestAutoScroll);
        }

        private void ScheduleTranslationOnlyPromotionForInsertedFinalSub(DisplayMessage message) {
            PanelStreamTranslationPromotionScheduler.ScheduleForInsertedFinal(
                SubMessages,
                message,
                TryQueueTranslationSpeech,
                () => AutoScroll,
                RequestAutoScroll);
        }

        /// <summary>
        /// Runs a received update on the UI thread. It drops the update if the dispatcher is
        /// shutting down, or if the window closed, the meeting began closing or finished, or the
        /// meeting id changed.
        /// </summary>
        private void RunReceivedRemarkUpdate(Action update) {
            // The meeting id is captured on the calling thread, so a meeting switch that happens
            // while this call waits for the dispatcher discards the stale update.
            var receivedMeetingId = meetingId;
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) {
                return;
            }

            Dispatcher.Invoke(() => {
                if (IsClosed || isMeetingClosing || isMeetingFinish || meetingId != receivedMeetingId) {
                    return;
                }

                update();
            });
        }

        /// <summary>
        /// Applies an edit received for an already-shown caption to the last stored row with the
        /// same remark id. Exceptions thrown inside the dispatched work are raised again from
        /// `Dispatcher.Invoke`, then logged here rather than passed to the caller.
        /// </summary>
        public void SetDisplayEditMessage(DisplayMessage data) {
            if (data == null) {
                return;
            }

            try {
                RunReceivedRemarkUpdate(() => {
                lock (lockObject) {
                    var targetIndex = PanelStreamMessageCollectionHelper.IndexOfLastByRemarkId(
                        meetingMessageStore.Messages,
                        data.RemarkID);
                    // An edit for a remark with no stored row is dropped.
                    if (targetIndex == -1) {
                        return;
                    }

                    var displayMessage = meetingMessageStore.Messages[targetIndex];
                    // The change analysis is computed and its base state applied before any text
                    // is written, so it compares the row's old content with the incoming edit.
                    var changeInfo = PanelStreamEditMessageHelper.AnalyzeChange(
                        displayMessage,
                        data,
                        AppContext.Settings.StreammingPanelProperties.IsDisableEditColor);
                    PanelStreamEditMessageHelper.ApplyEditBaseState(displayMessage, changeInfo);
                    // Empty incoming content keeps the row's current text. `RawContent` is
                    // replaced only when the incoming value is not blank.
                    if (!string.IsNullOrEmpty(data.Content)) {
                        var primaryRecordingSetting = GetEffectiveRecordingSetting();
                        displayMessage.Content = data.Content;
                        if (!string.IsNullOrWhiteSpace(data.RawContent)) {
                            displayMessage.RawContent = data.RawContent;
                        }
                        // With multi-panel enabled, translation on, no auto language detection and
                        // an edited source already in the translation language, the translation
                        // becomes the source text itself. For example, with translation set to B
                        // and a row whose source is B, `TranslateContent` equals `Content` and is
                        // marked ready.
                        if (changeInfo.SourceContentChanged && (mainWindow?.IsMultiPanelStreamEnabled() ?? false) &&
                            primaryRecordingSetting.IsTranslationEnable &&
                            !primaryRecordingSetting.IsAutoLangDetect &&
                            IsSameSocketLanguage(
                                GetMessageSourceLanguage(displayMessage),
                                EnumEx.GetSocketLang(primaryRecordingSetting.TranslationLang))) {
                            displayMessage.TranslateContent = displayMessage.Content;
                            displayMessage.RawTranslateLanguage = (LangEnumes)primaryRecordingSetting.TranslationLang;
                            displayMessage.IsTranslationDisplayReady = true;
                        }
                    }

                    if (changeInfo.SourceContentChanged) {
                        // Local mixer finals whose source changed lose their old translation,
                        // because a new one is queued below. Other rows count as ready if any
                        // translation text remains.
                        if (IsLocalMixerFinal(displayMessage)) {
                            displayMessage.TranslateContent = null;
                            displayMessage.IsTranslationDisplayReady = false;
                        }

                        displayMessage.IsTranslationDisplayReady = displayMessage.IsTranslationDisplayReady ||
                            !string.IsNullOrWhiteSpace(displayMessage.TranslateContent);
                    }
                    else if (!string.IsNullOrEmpty(data.TranslateContent)) {
                        // When only the translation changed, the incoming translation and its
                        // language replace the row's values.
                        displayMessage.TranslateContent = data.TranslateContent;
                        displayMessage.RawTranslateLanguage = data.RawTranslateLanguage;
                        displayMessage.IsTranslationDisplayReady =
                            data.IsTranslationDisplayReady || !string.IsNullOrWhiteSpace(data.TranslateContent);
                    }
                    else {
                        // Nothing new arrived, so readiness is combined with OR; this branch never
                        // turns a ready translation back to not ready.
                        displayMessage.IsTranslationDisplayReady = data.IsTranslationDisplayReady || displayMessage.IsTranslationDisplayReady;
                    }
                    displayMessage.EditRemark = changeInfo.ShouldMarkAsEdited;
                    displayMessage.isGptEdit = data.isGptEdit;
                    ApplyDisplayModeLanguageColors(displayMessage);
                    ApplyMixerMessagePresentation(displayMessage);
                    displayMessage.NotifyAllPropertiesChanged();
                    ObserveSubtitleEditorMessage(displayMessage);
                    // Re-translation is queued only for local mixer finals whose source text
                    // changed.
                    if (changeInfo.SourceContentChanged && IsLocalMixerFinal(displayMessage)) {
                        QueueMixerTranslation(displayMessage);
                    }
                    TryQueueTranslationSpeech(displayMessage);
                    // Secondary panels get a clone, so they never share or change the primary row
                    // object.
                    var editedForSecondaryPanels = displayMessage.Clone();
                    ApplyDisplayEditMessageToSecondaryPanels(
                        editedForSecondaryPanels,
                        changeInfo.SourceContentChanged,
                        changeInfo.TranslationContentChanged);
                    if (meetingMessageStore.Messages.Count > 0 && AutoScroll) {
                        RequestAutoScroll();
                    }
                }
                });
            } catch(Exception ex) {
                ClsLog.Error(ex);
            }
        }

        private static bool ShouldTranslateEditedSource(DisplayMessage message, RecordingSetting setting) {
            return PanelStreamTranslationLanguageHelper.ShouldTranslateEditedSource(message, setting);
        }

        private static int GetEditedSourceTranslationLang(DisplayMessage message, RecordingSetting setting) {
            return PanelStreamTranslationLanguageHelper.GetEditedSourceTranslationLang(message, setting);
        }

        private static int? GetSecondaryTranslationLangForIncomingMessage(DisplayMessage message, RecordingSetting setting) {
            return PanelStreamTranslationLanguageHelper.GetSecondaryTranslationLangForIncomingMessage(
                message,
                setting,
                AppContext.Settings?.RecordingSetting);
        }

        /// <summary>
        /// Opens an in-place editor over a caption, only on the primary panel and only while a
        /// network interface is available. Any editor already open is closed first. The shown text
        /// and the language picker are hidden, the edit panel is added to the same grid, and
        /// auto-scroll is turned off so the row stays in view while editing.
        /// </summary>
        private void ClickEditMessage(object sender, RoutedEventArgs e) {
            if (!IsPrimaryPanel) {
                return;
            }
            if (!NetworkInterface.GetIsNetworkAvailable()) {
                PopupControl.ShowMessage(MessageDefault.NetworkDisconnect);
                return;
            }
            if (editingMainPnl != null) {
                HideEditTextBox();
            }

            // Depends on the menu item sitting in a `ContextMenu` placed on a `Grid` whose data
            // context is a `DisplayMessage`; any other layout throws an `InvalidCastException`
            // here.
            var clickedItem = (Grid)((ContextMenu)((MenuItem)e.Source).Parent).PlacementTarget;
            var messageSelected = (DisplayMessage)clickedItem.DataContext;
            // The cleaned text is written back to the row's `Content` before the editor opens.
            // `didReplace` records whether cleaning changed anything and is passed on to the save
            // handler.
            messageSelected.Content = messageSelected.Content.CleanKeyboardEmoji(out var didReplace);
            var currentOutlinedTextBlock = clickedItem.GetChildOfType<OutlinedTextBlock>();
            var textBoxEdit = CreateEditTextBox(messageSelected, currentOutlinedTextBlock);
            var clickedPanel = currentOutlinedTextBlock.GetParentOfType<StackPanel>();
            var grid = (Grid)currentOutlinedTextBlock.Parent;

            currentOutlinedTextBlock.Visibility = Visibility.Collapsed;
            // The first `StackPanel` found under the grid, if there is one, is collapsed along
            // with the text.
            var didChooseLang = grid.GetChildOfType<StackPanel>();
            if (didChooseLang != null) {
                didChooseLang.Visibility = Visibility.Collapsed;
            }

            var mainPanel = CreateEditPanel(textBoxEdit, messageSelected, currentOutlinedTextBlock, didReplace);
            grid.Children.Add(mainPanel);

            // These fields hold the open editor, so a later edit click or cancel can find and
            // remove it.
            editingMessageGrid = grid;
            editingMessagePnl = clickedPanel;
            editingOutlinedTextBlock = currentOutlinedTextBlock;
            editingMainPnl = mainPanel;
            AutoScroll = false;
            AutoScrollIconOn = false;

            // `PreviewKeyDown` tunnels before the text box handles the key. The handler can
            // therefore act on keys such as Enter, which would otherwise insert a new line because
            // `AcceptsReturn` is on.
            textBoxEdit.PreviewKeyDown += (_, eventArgs) => HandleEditTextBoxKeyDown(eventArgs, textBoxEdit, messageSelected, currentOutlinedTextBlock, didReplace);
            textBoxEdit.MouseEnter += TextMouseEnter;
            textBoxEdit.MouseLeave += TextMouseLeave;

            // Focus is given first, then the caret moves to the end of the text, so typing
            // continues after the existing caption.
            textBoxEdit.Focus();
            textBoxEdit.CaretIndex = textBoxEdit.Text.Length;
        }

        /// <summary>
        /// Builds an editor matching the shown caption's width, font family and size, so the layout
        /// does not jump when it replaces the text block. It uses dark text on white.
        /// </summary>
        private static TextBox CreateEditTextBox(
            DisplayMessage message,
            OutlinedTextBlock outlinedTextBlock
        ) {
            var textBoxEdit = new TextBox {
                Text = message.Content,
                Width = outlinedTextBlock.ActualWidth,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = outlinedTextBlock.FontFamily,
                FontSize = outlinedTextBlock.FontSize,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2B2B2B"))
            };
            textBoxEdit.CaretBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2B2B2B"));
            textBoxEdit.Background = Brushes.White;
            // `FindResource` throws if the resource key is missing, so the application resources
            // must define this brush.
            textBoxEdit.BorderBrush = (Brush)Application.Current.FindResource("AppBorderBrush");
            textBoxEdit.BorderThickness = new Thickness(1);
            textBoxEdit.Padding = new Thickness(12, 8, 12, 8);
            textBoxEdit.TextAlignment = TextAlignment.Left;
            textBoxEdit.AcceptsReturn = true;
            textBoxEdit.FocusVisualStyle = null;

            return textBoxEdit;
        }

        /// <summary>
        /// Stacks the text box above a right-aligned row with a Save button and a Cancel button.
        /// Save receives the editor, the row, the original text block and the emoji-replacement
        /// flag; Cancel only closes the editor.
        /// </summary>
        private StackPanel CreateEditPanel(
            TextBox textBoxEdit,
            DisplayMessage messageSelected,
            OutlinedTextBlock outlinedTextBlock,
            bool didReplace
        ) {
            var buttonsPanel = new StackPanel {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(10)
            };

            var btnSave = CreateEditButton(Properties.Resources.Save, "AccentTextButton");
            btnSave.Click += (_, __) => SaveEditedMessage(
                textBoxEdit,
                messageSelected,
                outlinedTextBlock,
                didReplace
            );

            var btnCancel = CreateEditButton(Properties.Resources.Cancel, "TextButton");
            btnCancel.Margin = new Thickness(10, 0, 0, 0);
            btnCancel.Click += (_, __) => HideEditTextBox();

            buttonsPanel.Children.Add(btnSave);
            buttonsPanel.Children.Add(btnCancel);

            var mainPanel = new StackPanel();
            mainPanel.VerticalAlignment = VerticalAlignment.Center;
            mainPanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            mainPanel.Children.Add(textBoxEdit);
            mainPanel.Children.Add(buttonsPanel);

            return mainPanel;
        }

        /// <summary>
        /// Creates a button with a fixed width of 140 and a style looked up by key from the
        /// application resources, so a missing key throws. It also attaches this window's shared
        /// hover handlers.
        /// </summary>
        private Button CreateEditButton(string content, string styleKey) {
            var button = new Button {
                Content = content,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Width = 140,
                Style = (Style)Application.Current.FindResource(styleKey)
            };
            button.MouseEnter += BtnMouseEnter;
            button.MouseLeave += BtnMouseLeave;

            return button;
        }

    }
}
