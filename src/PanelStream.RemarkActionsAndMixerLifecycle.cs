/*
 * Handles a caption window's remark editing, deleting and hiding, expanding and collapsing summary
 * rows, and the lifecycle and display of the multi-microphone mixer. Edits and deletes run a token
 * check and then go to meetingTransport by RemarkID. The local edit panel is then torn down. The
 * summary toggle walks up the visual tree to the ListViewItem, flips its message grids, and
 * reformats summary text when a row opens. A mixer start registers mixerStartup, waits for the
 * previous mixerStopTask, then publishes a coordinator. StopMixer cancels everything and stores a
 * new mixerStopTask for the next start to await. RefreshMixerDisplay swaps lvMessages for a
 * per-speaker MixerTimelineView in column mode, or restores the list and its scroll animator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using ZalreLia.Contanst;
using ZalreLia.Controls;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Services;
using ZalreLia.Services.Meetings;
using ZalreLia.Speech.RenlaNorRecognition;
using ZalreLia.UI.Shared;
using ZalreLia.UI.MessageEditing;
using ZalreLia.Speech.Results;

namespace ZalreLia;

using ZalreLia.Audio.Mixer;
using ZalreLia.UI.Panels;

/// <summary>
/// PanelStream.xaml の相互作用ロジック
/// </summary>
public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend,
    IDisposable, ITranscriptionBoardLifecycle, ITranscriptionBoardSettingsTarget, ITranscriptionBoardDialogHost,
    ITranscriptionBoardMeetingDialogHost, ITranscriptionBoardDictionaryTarget, ITranscriptionBoardAlternativeTextTarget,
    ITranscriptionBoardMessageEditingTarget
{
    /// <summary>
    /// The running mixer: its coordinator, the start in progress, a reconfiguration run and the
    /// speaker-column timeline shown instead of the message list.
    /// </summary>
    private MixerSessionCoordinator mixerCoordinator;
    private CancellationTokenSource mixerStartup;
    private MixerReconfigurationRunner mixerReconfiguration;
    private MixerTimelineView mixerTimeline;
    /// <summary>
    /// The input footer's visibility before the mixer display hid it; restored when the mixer
    /// display ends.
    /// </summary>
    private Visibility? mixerFooterVisibility;
    private DispatcherOperation scrollAnimatorInitialization;

    /// <summary>
    /// 変更を保存する.
    /// </summary>
    /// <param name="textBoxEdit"></param>
    /// <param name="messageSelected"></param>
    /// <param name="outlinedTextBlock"></param>
    private void SaveEditedMessage(TextBox textBoxEdit, DisplayMessage messageSelected, OutlinedTextBlock outlinedTextBlock, bool didReplace)
    {
        // If CheckToken or EditRemark throws, HideEditTextBox is skipped, so the edit panel stays
        // open and the error is only logged.
        try
        {
            CheckToken();

            // With didReplace set, the sent text gets a keyboard emoji prefix: "hello" becomes
            // "⌨️hello".
            string editingContent = didReplace ? "⌨️" + textBoxEdit.Text : textBoxEdit.Text;

            // The check uses the unprefixed text box text, so unchanged text is never sent even
            // when didReplace is true. Blank text closes the editor with no server call.
            if (!string.IsNullOrWhiteSpace(textBoxEdit.Text) && !textBoxEdit.Text.Equals(messageSelected.Content))
            {
                // Only the transport receives the new content, with the message's RawLanguage; the
                // local DisplayMessage is not modified here.
                meetingTransport.EditRemark(
                    outlinedTextBlock.RemarkID,
                    editingContent,
                    messageSelected.RawLanguage);
            }

            HideEditTextBox();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    /// <summary>
    /// TextBoxで入力した編集を保存する.
    /// </summary>
    /// <param name="eventArgs"></param>
    /// <param name="textBoxEdit"></param>
    /// <param name="messageSelected"></param>
    /// <param name="outlinedTextBlock"></param>
    private void HandleEditTextBoxKeyDown(KeyEventArgs eventArgs, TextBox textBoxEdit, DisplayMessage messageSelected, OutlinedTextBlock outlinedTextBlock, bool didReplace)
    {
        // Only Shift alone or Control alone is excluded, so Shift+Enter and Ctrl+Enter stay with
        // the TextBox, while Ctrl+Shift+Enter still commits.
        if (eventArgs.Key == Key.Enter && Keyboard.Modifiers != ModifierKeys.Shift && Keyboard.Modifiers != ModifierKeys.Control)
        {
            try
            {
                CheckToken();
                // Same rule as SaveEditedMessage, keyboard emoji prefix included.
                if (!string.IsNullOrWhiteSpace(textBoxEdit.Text) && !textBoxEdit.Text.Equals(messageSelected.Content))
                {
                    meetingTransport.EditRemark(
                        outlinedTextBlock.RemarkID,
                        didReplace ? "⌨️" + textBoxEdit.Text : textBoxEdit.Text,
                        messageSelected.RawLanguage);
                }
                HideEditTextBox();
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
            // Handled is set even when saving failed, so the Enter key never reaches the TextBox.
            eventArgs.Handled = true;
        }
        else if (eventArgs.Key == Key.Escape)
        {
            // Escape discards the edit without any server call and leaves the key unhandled.
            HideEditTextBox();
        }
    }

    /// <summary>
    /// 編集テキストボックスを非表示.
    /// </summary>
    private void HideEditTextBox()
    {
        // Relies on editingMessageGrid, editingMainPnl, editingOutlinedTextBlock and
        // editingMessagePnl having been set when editing began. The original text block is shown
        // again in place of the edit panel.
        editingMessageGrid.Children.Remove(editingMainPnl);
        editingOutlinedTextBlock.Visibility = Visibility.Visible;

        editingMainPnl = null;

        // Both emoji panels must be found. FirstEmojiPnl is restored only when SecondEmojiPnl is
        // visible.
        StackPanel? firstEmojiPnl = editingMessagePnl.FindChildByName<StackPanel>("FirstEmojiPnl");
        StackPanel? secondEmojiPnl = editingMessagePnl.FindChildByName<StackPanel>("SecondEmojiPnl");

        if (firstEmojiPnl != null && secondEmojiPnl != null)
        {
            // 通常表示時は FirstEmojiPnl を再表示
            if (secondEmojiPnl.Visibility == Visibility.Visible)
            {
                firstEmojiPnl.Visibility = Visibility.Visible;
            }
        }
    }
    /// <summary>
    /// トークン認証
    /// </summary>
    private void CheckToken()
    {
        // トークンが古い場合は、画面なしでログインしてみる
        if (Extensions.TokenEx.CheckToken(mainWindow!.ApiContext) == false)
        {
            // 失敗の場合はアラートをだして強制ログアウト
            mainWindow!.OpenAlertTimeout();
        }
    }

    /// <summary>
    /// コンテキストメニュー上で右クリックされたメッセージを取得する
    /// </summary>
    private static DisplayMessage? GetMessageOnContextMenuClick(RoutedEventArgs e)
    {
        // Delegates to MessageContextMenuHelper, which returns null when the clicked remark cannot
        // be resolved.
        return MessageContextMenuHelper.GetMessage(e);
    }

    private void ClickDeleteMessage(object sender, RoutedEventArgs e)
    {
        // Deletion works only from the primary panel; a secondary panel ignores the menu item.
        if (!IsPrimaryPanel) return;

        // ネットに繋がっているか
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            // The network is checked before the message is looked up, so an offline delete shows
            // the notice and changes nothing.
            PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
            return;
        }

        DisplayMessage? message = GetMessageOnContextMenuClick(e);
        // An unresolved click returns silently, with no local or server change.
        if (message == null)
        {
            // 右クリックした文の特定に失敗しました。他の文を試してみて下さい。
            return;
        }

        // The local selection is cleared first. The server is then asked to delete, and the
        // message is not removed from the local collection here.
        int remarkId = message.RemarkID;
        // ローカルから現在選択メッセージ外す
        ClearMessageSelected(remarkId);

        // サーバーに消したこと通知
        meetingTransport.DeleteRemark(remarkId);
    }

    /// <summary>
    /// Hiding is local only: no network check, no server call and no primary-panel restriction.
    /// </summary>
    private void ClickHideMessage(object sender, RoutedEventArgs e)
    {
        // ローカルのみ一時的に消す処理
        ClearMessagesOnly();
    }

    /// <summary>
    /// 画面上の発言をすべて消す.
    /// </summary>
    public void ClearMessagesOnly()
    {
        // With no message store yet there is nothing to clear, and summaries are left untouched
        // too.
        if (meetingMessageStore.Messages == null)
        {
            return;
        }

        // 認識結果を非表示（認識の結果、消えた発言が戻ることがある）
        lock (lockObject)
        {
            // The primary Messages and every open secondary panel's SubMessages are cleared under
            // the same lockObject, so code taking that lock never sees one cleared without the
            // other.
            meetingMessageStore.Messages.Clear();

            // セカンダリパネルの SubMessages もクリアする。
            foreach (PanelStream panel in (mainWindow?.GetSecondaryPanelsSnapshot() ?? new List<PanelStream>()))
            {
                if (panel is null || panel.IsClosed) continue;
                if (panel.SubMessages is not null)
                {
                    panel.SubMessages.Clear();
                }
            }
        }

        // サマリもchatGPTの時だけ
        if (chatGPTPanel != null)
        {
            // Summaries are cleared outside the lock and only when chatGPTPanel exists.
            meetingMessageStore.Summaries.Clear();
        }
    }

    private void ClickHideSummary(object sender, RoutedEventArgs e)
    {
        if (sender is ToggleButton chevronBtn)
        {
            // ビジュアルツリーを遡って親の ListViewItem を見つける
            DependencyObject? parent = VisualTreeHelper.GetParent(chevronBtn);

            // Climbs from the chevron to its row container. A button outside any ListViewItem does
            // nothing.
            while (parent != null && parent is not ListViewItem)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            if (parent is ListViewItem item)
            {
                // The new state is the inverse of GridFirstMessage's visibility, not the button's
                // IsChecked. Example: grid collapsed gives isExpanded true, so the text is
                // reformatted and both grids are shown.
                bool isExpanded = !IsSummaryExpanded(item);
                if (isExpanded)
                {
                    // Reformatting happens only when opening, using the button's DataContext as
                    // the message.
                    ReformatSummaryMessage(chevronBtn.DataContext as DisplayMessage);
                }

                ApplySummaryVisibility(item, chevronBtn, isExpanded);
            }
        }
    }

    private void ChevronButton_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton chevronBtn) return;
        // On load, finds the enclosing Grid named GridHideSummary. Only when that grid is visible
        // are the row's message grids collapsed, so such rows start closed.
        DependencyObject? current = chevronBtn;
        while (current != null)
        {
            if (current is Grid g && string.Equals(g.Name, "GridHideSummary", StringComparison.Ordinal)) break;
            current = VisualTreeHelper.GetParent(current);
        }
        if (current is not Grid gridHideSummary || gridHideSummary.Visibility != Visibility.Visible) return;
        DependencyObject? parent = VisualTreeHelper.GetParent(gridHideSummary);
        while (parent != null && parent is not ListViewItem)
        {
            parent = VisualTreeHelper.GetParent(parent);
        }
        if (parent is not ListViewItem item) return;
        ApplySummaryVisibility(item, chevronBtn, false);
    }

    private bool IsSummaryExpanded(ListViewItem item)
    {
        // A row whose GridFirstMessage is missing counts as collapsed.
        Grid? grid = item.FindChildByName<Grid>("GridFirstMessage");
        return grid is not null && grid.Visibility == Visibility.Visible;
    }

    private void ApplySummaryVisibility(ListViewItem item, ToggleButton btn, bool isExpanded)
    {
        // Any element that is not found is skipped. Both message grids always receive the same
        // visibility.
        Grid?      gridFirstMessage  = item.FindChildByName<Grid>("GridFirstMessage");
        Grid?      gridSecondMessage = item.FindChildByName<Grid>("GridSecondMessage");
        PackIcon?  chevronIcon       = btn.FindChildByName<PackIcon>("ChevronIcon");
        TextBlock? textHideSummary   = item.FindChildByName<TextBlock>("TextHideSummary");

        Visibility vis = isExpanded ? Visibility.Visible : Visibility.Collapsed;
        if (gridFirstMessage  is not null) gridFirstMessage.Visibility  = vis;
        if (gridSecondMessage is not null) gridSecondMessage.Visibility = vis;

        btn.IsChecked = isExpanded;
        if (chevronIcon is not null) chevronIcon.Kind = isExpanded ? PackIconKind.ChevronUp : PackIconKind.ChevronDown;

        // One localized label is used for the tooltip, the automation name and TextHideSummary, so
        // all three always agree with the chevron direction.
        string summaryToggleLabel = isExpanded ? Properties.Resources.HideSummary : Properties.Resources.ShowSummary;
        btn.ToolTip = summaryToggleLabel;
        AutomationProperties.SetName(btn, summaryToggleLabel);

        if (textHideSummary is not null) textHideSummary.Text = summaryToggleLabel;
    }

    /// <summary>
    /// サマリメッセージの本文と翻訳を整形し直す。
    /// </summary>
    private void ReformatSummaryMessage(DisplayMessage? message)
    {
        // Only messages with RemarkType 10 are reformatted; any other message, or null, returns
        // untouched.
        if (message == null || message.RemarkType != (int)CaptionType.Summary) return;

        // Works on a clone, so the original is touched only when content or translation actually
        // changed.
        DisplayMessage updated = message.Clone();
        bool changed = false;

        if (!string.IsNullOrWhiteSpace(updated.Content))
        {
            string reformatted = updated.Content.ReformatSummary();
            if (!string.Equals(reformatted, updated.Content, StringComparison.Ordinal))
            {
                updated.Content = reformatted;
                changed = true;
            }
        }
        if (!string.IsNullOrWhiteSpace(updated.TranslateContent))
        {
            string reformatted = updated.TranslateContent.ReformatSummary();
            if (!string.Equals(reformatted, updated.TranslateContent, StringComparison.Ordinal))
            {
                updated.TranslateContent = reformatted;
                changed = true;
            }
        }

        // If neither text changed, no copy or property notification happens.
        if (!changed) return;

        // A secondary panel updates its bound message object directly. The primary panel updates
        // the matching entries in both Messages and Summaries by RemarkID.
        if (!IsPrimaryPanel)
        {
            CopyDisplayMessage(message, updated);
            message.NotifyAllPropertiesChanged();
        }
        else
        {
            ReplaceMessageInCollection(meetingMessageStore.Messages, updated);
            ReplaceMessageInCollection(meetingMessageStore.Summaries, updated);
        }
    }

    private void ReplaceMessageInCollection(ObservableCollectionEX<DisplayMessage> collection, DisplayMessage updated)
    {
        if (collection == null || updated == null) return;
        // Only the last entry with that RemarkID is updated. Earlier duplicates stay as they are,
        // and no match does nothing.
        DisplayMessage? existing = collection.LastOrDefault(x => x.RemarkID == updated.RemarkID);
        if (existing != null)
        {
            // Values are copied into the existing instance rather than replacing the collection
            // item, so the view keeps its item. NotifyAllPropertiesChanged then refreshes the
            // bindings.
            CopyDisplayMessage(existing, updated);
            existing.NotifyAllPropertiesChanged();
        }
    }

    private void UpdateMessageInCollection(int index, Action<DisplayMessage> updateAction)
    {
        if (updateAction == null)
        {
            return;
        }
        // An out-of-range index is ignored. For example, index 5 with 5 messages returns without
        // calling updateAction.
        if (index < 0 || index >= meetingMessageStore.Messages.Count)
        {
            return;
        }
        updateAction(meetingMessageStore.Messages[index]);
        meetingMessageStore.Messages[index].NotifyAllPropertiesChanged();
    }

    /// <summary>
    /// Busy covers every phase: a live coordinator, a start in progress, an unfinished previous
    /// stop, or an active reconfiguration.
    /// </summary>
    bool MixerBusy => mixerCoordinator != null ||
        mixerStartup != null ||
        !mixerStopTask.IsCompleted ||
        MixerReconfiguring;

    bool MixerEnabled => UsesStandardModeFeatures && IsPrimaryPanel &&
        ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Mixer);

    /// <summary>
    /// Input settings are locked only while the mixer is enabled and either busy or recognizing.
    /// </summary>
    internal bool IsMixerInputConfigurationLocked => MixerEnabled &&
        (MixerBusy || IsRecognitionActive());

    internal void RefreshMixerInputSettings()
    {
        // While locked, settings changes do not reach mixerStatus, so the running status keeps the
        // configuration it started with.
        if (!MixerEnabled || IsMixerInputConfigurationLocked) return;
        mixerStatus.Configure(AppContext.Settings.RecordingSetting.Mixer);
        RefreshMixerDisplay();
    }

    private void ValidateMixerStart()
    {
        // Checks the mixer mode for the current user and then the configured inputs.
        // StartMixerCoreAsync's general handler catches and logs anything these checks throw.
        ApplicationModePolicy.RequireActive(
            AppContext.User,
            ApplicationStartupMode.Mixer);
        ApplicationModePolicy.MixerInputs(
            AppContext.Settings.RecordingSetting.Mixer).Validate();
    }

    private Task StartMixerAsync()
    {
        // A second caller during a start or a run gets the stored mixerStartTask back, so two
        // coordinators are never started at once.
        if (mixerCoordinator != null || mixerStartup != null) return mixerStartTask!;
        mixerStartTask = StartMixerCoreAsync();
        return mixerStartTask;
    }

    private async Task StartMixerCoreAsync()
    {
        if (mixerCoordinator != null || mixerStartup != null) return;
        UserInfo? ownerUser = AppContext.User;
        // mixerStartup is set before the first await, so MixerBusy and StartMixerAsync see the
        // start and StopMixer can cancel it.
        CancellationTokenSource cancellation = new();
        mixerStartup = cancellation;
        MixerSessionCoordinator? coordinator = null;
        long statusEpoch = 0;
        try
        {
            MixerConfiguration configuration =
                ApplicationModePolicy.MixerInputs(AppContext.Settings.RecordingSetting.Mixer);
            configuration.Validate();
            ValidateMixerStart();
            // Waits for the previous coordinator's StopAsync to finish before anything new is
            // created.
            await mixerStopTask!;
            cancellation.Token.ThrowIfCancellationRequested();
            // The user captured before the await must still be logged in. This exception bypasses
            // the cancellation catch, because the token is not cancelled. The general handler
            // therefore logs it and, with statusEpoch still 0, shows the message through
            // ShowMixerError.
            if (!ReferenceEquals(ownerUser, AppContext.User))
                throw new OperationCanceledException("The login session has changed.");
            // Checked again because the mode or settings may have changed during the await.
            ValidateMixerStart();
            // The catch uses a nonzero epoch to tell whether status tracking had begun for this
            // attempt.
            statusEpoch = mixerStatus.Begin(configuration);
            mixerAudio = new MixerAudioRuntime(configuration, GetMixerSpeechActivity);
            MixerAudioRuntime audio = mixerAudio;
            RefreshMixerDisplay();
            // Slots clone from this copy, so later settings edits do not reach running sessions.
            RecordingSetting baseSetting =
                AppContext.Settings.RecordingSetting.Clone();
            runningMixerConfiguration =
                MixerLiveConfiguration.Snapshot(configuration, baseSetting.Lang);
            string currentMeeting = MeetingId;
            string currentUser = ownerUser.UserCode;
            // One fresh group id in "N" format (32 hex digits, no dashes) is shared by every slot
            // of this start.
            string streamGroup = Guid.NewGuid().ToString("N");
            coordinator = new MixerSessionCoordinator();
            // The coordinator is published before StartAsync, so StopMixer can cancel it
            // mid-start.
            mixerCoordinator = coordinator;
            BeginMixerTranslation(currentMeeting, streamGroup, ownerUser);
            // The callbacks of every slot check this run before they touch the panel.
            MixerRunScope run = new(new MixerRunContext(this, coordinator, statusEpoch), currentUser);
            await coordinator.StartAsync(
                configuration,
                (slot, input, generation) =>
                {
                    // Each slot gets its own settings with its recognition language; an input
                    // without one uses the board's language.
                    RecordingSetting setting = baseSetting.Clone();
                    setting.Lang = input.RecognitionLanguage ?? baseSetting.Lang;
                    SpeechToTextRENLANOR speech = new(setting, false, false)
                    {
                        MixerRunId = streamGroup,
                        MixerSlot = slot,
                    };
                    // Sessions are keyed by the speech object: added once the session has
                    // started, removed when it is disposed, and cleared by StopMixer.
                    MixerInputRecognition recognition = null;
                    MixerRenlaNorSession session = new(
                        speech, () => recognition.SessionStarted(), () => recognition.SessionStopped());
                    recognition = new MixerInputRecognition(run, generation, slot, session, streamGroup, speech, input);
                    speech.MixerSessionIsCurrentHandler = recognition.IsActive;
                    speech.MixerConnectionChangedHandler = recognition.AdvanceConnection;
                    speech.MixerStateChangedHandler = recognition.State;
                    speech.StreamingTextHandler = recognition.ProvisionalText;
                    speech.FinalTextAcceptedHandler = recognition.Final;
                    speech.UserNotificationHandler = recognition.Failure;
                    speech.MicIndicatorHandler = recognition.RecognitionStateChanged;
                    speech.ProxyAuthenticationFailureHandler = recognition.Networking;
                    speech.UploadedAudioHandler = (data, value) => new MixerUploadRecord(run, data, value).Record();
                    // As on the single-input board, a clip is uploaded under the panel's meeting
                    // while remarks permit uploads and the panel is neither disposed nor closing.
                    speech.AudioUploadAllowedHandler = () => remarkAudioUploadsAllowed && !mIsDisposed && !isMeetingClosing;
                    speech.MeetingIdProvider = () => MeetingId;
                    return session;
                },
                (mixer, sessions, fail) => new WasapiMixerCapture(mixer, sessions, fail, null, audio),
                failure =>
                {
                    // Runtime failures are logged (cancellations are not) and, while this run is
                    // still the panel's, stop the mic and show the status overview.
                    if (failure is not OperationCanceledException)
                        ClsLog.Error(failure);
                    Dispatcher.BeginInvoke(new Action(new MixerFatalError(run, failure).Handle));
                },
                cancellation.Token);
            // If StopMixer cleared the coordinator or cancelled during StartAsync, the method
            // leaves without touching status or UI.
            if (!ReferenceEquals(mixerCoordinator, coordinator) ||
                cancellation.IsCancellationRequested)
            {
                return;
            }
            // Each slot is marked Disabled, Running if ready, or Connecting. Slots where
            // TryGetInputEnabled fails keep their state.
            for (int slot = 0; slot < configuration.Inputs.Count; slot++)
            {
                if (coordinator.TryGetInputEnabled(slot, out bool enabled))
                {
                    mixerStatus.SetState(statusEpoch, slot,
                        !enabled
                            ? MixerInputState.Muted
                            : coordinator.IsInputReady(slot)
                                ? MixerInputState.Recognizing
                                : MixerInputState.Starting);
                }
            }
            RefreshMixerDisplay();
            // For example, three inputs with AEC on read "ミキサー: 3入力 / AEC ON".
            AudioInfoTxt.Content =
                $"ミキサー: {configuration.Inputs.Count}入力 / AEC {(configuration.AecEnabled ? "ON" : "OFF")}";
            // recordSent and the Talking state are set only after a fully successful start.
            recordSent = true;
            mainWindow.appState = AppState.Talking;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // キャンセルは意図的な停止として扱う
        }
        catch (Exception error)
        {
            ClsLog.Error(error);
            // The UI is reset only when the window is alive and this attempt was not cancelled.
            // The status overview is shown if tracking had begun; otherwise the raw error message
            // is shown.
            if (!mIsDisposed && !cancellation.IsCancellationRequested)
            {
                if (statusEpoch != 0) mixerStatus.Fail(statusEpoch, error);
                MicButton.IsChecked = false;
                StopMic();
                if (statusEpoch != 0)
                    AudioInfoTxt.Content = mixerStatus.Overview;
                else
                    ShowMixerError(error.Message);
            }
        }
        finally
        {
            // mixerStartup is cleared only while it still refers to this attempt, so a newer
            // start's source is kept. The source itself is always disposed.
            if (ReferenceEquals(mixerStartup, cancellation)) mixerStartup = null;
            cancellation.Dispose();
        }
    }

    private void StopMixer(bool cancelReconfiguration = true)
    {
        // Callers pass false to keep a running reconfiguration alive.
        if (cancelReconfiguration) mixerReconfiguration?.Cancel();
        CancelMixerTranslations();
        mixerAudio?.Stop();
        mixerStartup?.Cancel();
        mixerStatus.Stop(mixerStatus.Epoch);
        // The field is cleared before cancelling, so a start that is still awaiting sees it is no
        // longer current.
        MixerSessionCoordinator? coordinator = mixerCoordinator;
        mixerCoordinator = null;
        if (coordinator == null) return;
        coordinator.Cancel();
        mixerSpeechSessions.Clear();
        // StopAsync runs on the thread pool. Its task is stored so the next start awaits it.
        mixerStopTask = Task.Run(coordinator.StopAsync);
        // Removes this user's still-Recording remarks whose result ids map to a mixer slot. ToList
        // snapshots the matches so removal does not disturb the enumeration.
        foreach (DisplayMessage message in meetingMessageStore.Messages
            .Where(x => x.Status == MessageStatusEnum.Recording &&
                x.UserCode == AppContext.User?.UserCode &&
                MixerResultIdentity.TrySlot(x.RecognitionResultId, out _))
            .ToList())
        {
            meetingMessageStore.Messages.Remove(message);
        }
    }

    private void DisposeMixer()
    {
        // Pending scroll setup is cancelled first, then the mixer is stopped, then translation and
        // timeline resources are released.
        CancelScrollAnimatorInitialization();
        StopMixer();
        mixerTranslations?.Dispose();
        mixerTranslations = null;
        mixerTimeline?.Dispose();
        mixerTimeline = null;
        MixerStatusHost.Content = null;
    }
    private void ShowMixerError(string message) => AudioInfoTxt.Content = "ミキサー: " + message;
    private void RefreshMixerDisplay()
    {
        // The display is rebuilt from scratch on every call, so any existing timeline is removed
        // and disposed first.
        if (mixerTimeline is not null)
        {
            MeetingArea.Children.Remove(mixerTimeline);
            mixerTimeline.Dispose();
            mixerTimeline = null;
        }
        lvMessages.Visibility = Visibility.Visible;
        // During disposal or meeting close, only the plain list is restored.
        if (mIsDisposed || isMeetingClosing)
        {
            CancelScrollAnimatorInitialization();
            return;
        }
        RefreshSubtitleEditorMixerInputs();
        RefreshMixerMessageStyles();
        MixerStatusHost.Visibility = Visibility.Collapsed;
        MixerStatusHost.Content = null;
        if (MixerEnabled)
        {
            // ??= saves the footer's visibility only once, so repeated calls cannot overwrite it
            // with Collapsed. It is restored when the mixer is disabled.
            mixerFooterVisibility ??= InputGrid.Visibility;
            InputGrid.Visibility = Visibility.Collapsed;
        }
        else if (mixerFooterVisibility is not null)
        {
            InputGrid.Visibility = mixerFooterVisibility.Value;
            mixerFooterVisibility = null;
        }
        // The multi-window display takes precedence over speaker columns.
        if (TryRefreshMultiWindowDisplay()) return;
        ObservableCollectionEX<DisplayMessage>? messages = meetingMessageStore.Messages;
        // Outside speaker-column mode the list view stays in use and gets a scroll animator.
        if (!MixerEnabled ||
            messages is null ||
            AppContext.Settings.RecordingSetting.Mixer.DisplayMode !=
                MixerDisplayMode.SpeakerColumns)
        {
            RequestScrollAnimatorInitialization();
            return;
        }
        CancelScrollAnimatorInitialization();
        List<string> currentSpeakerLabels = AppContext.Settings.RecordingSetting.Mixer.Inputs
            .Select(x => x.SpeakerName)
            .ToList();
        string user = AppContext.User!.UserCode;
        mixerTimeline = new MixerTimelineView(
            messages,
            currentSpeakerLabels,
            item =>
            {
                // Other users' messages map to -1. A stored slot is mapped through SlotForUi,
                // otherwise the slot is parsed from RecognitionResultId, and -1 is used when
                // neither works.
                if (item is not DisplayMessage message || message.UserCode != user) return -1;
                return message.MixerInputSlot is int stored
                    ? MixerLiveConfiguration.SlotForUi(
                        AppContext.Settings.RecordingSetting.Mixer, stored)
                    : MixerResultIdentity.TrySlot(
                        message.RecognitionResultId, out int slot)
                        ? slot
                        : -1;
            },
            lvMessages.ItemTemplate,
            lvMessages.ItemContainerStyle,
            () => AutoScroll,
            item => item is DisplayMessage { RemarkType: RemarkTypeEnum.NonRemark },
            AppContext.Settings.RecordingSetting.Mixer.ShowOtherParticipants,
            AppContext.Settings.RecordingSetting.Mixer.Inputs
                .Select(x => x.TextSize).ToList(),
            AppContext.Settings.RecordingSetting.Mixer.Inputs
                .Select(x => MixerSpeakerIcon.Decode(x.SpeakerIconPngBase64)).ToList());
        mixerTimeline.Background = lvMessages.Background;
        mixerTimeline.SetValue(TextElement.ForegroundProperty,
            AppContext.Settings.StreammingPanelProperties.TextBrush);
        // Each column binds to lvMessages' font size, font family and background, so panel style
        // changes carry over.
        foreach (ListView list in mixerTimeline.Lists)
        {
            list.SetBinding(FontSizeProperty,
                new Binding("FontSize") { Source = lvMessages });
            list.SetBinding(FontFamilyProperty, new Binding("FontFamily")
            {
                Source = lvMessages
            });
            list.SetBinding(BackgroundProperty, new Binding("Background")
            {
                Source = lvMessages
            });
        }
        MeetingArea.Children.Add(mixerTimeline);
        // Hiding the list also makes CanInitializeScrollAnimator false while columns are shown.
        lvMessages.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// An animator is created only once and only while the list itself is visible.
    /// </summary>
    private bool CanInitializeScrollAnimator =>
        !mIsDisposed &&
        !isMeetingClosing &&
        scrollAnimator == null &&
        lvMessages.Visibility == Visibility.Visible;

    private void InitializeScrollAnimatorIfReady()
    {
        if (!CanInitializeScrollAnimator) return;

        var scrollViewer = lvMessages.FindScrollViewer();
        if (scrollViewer != null)
        {
            scrollAnimator = new SmoothScrollAnimator(scrollViewer, this);
        }
    }

    private void RequestScrollAnimatorInitialization()
    {
        // A first attempt runs at once. If there is no ScrollViewer yet, a single retry is queued
        // at Loaded priority, and a pending retry is never queued twice.
        InitializeScrollAnimatorIfReady();
        if (!CanInitializeScrollAnimator) return;
        if (scrollAnimatorInitialization?.Status == DispatcherOperationStatus.Pending) return;
        scrollAnimatorInitialization = Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded,
            new Action(() =>
            {
                scrollAnimatorInitialization = null;
                InitializeScrollAnimatorIfReady();
            }));
    }

    private void CancelScrollAnimatorInitialization()
    {
        // Aborts any queued retry so it cannot create an animator after the list is hidden or the
        // window closes.
        scrollAnimatorInitialization?.Abort();
        scrollAnimatorInitialization = null;
    }

    /// <summary>
    /// A reconfiguration counts only while it is running and not cancelled.
    /// </summary>
    private bool MixerReconfiguring =>
        mixerReconfiguration?.IsRunning == true && mixerReconfiguration.IsCanceled == false;

    private void UpdateMixerDisplaySelection(
        MixerConfiguration? previous,
        MixerConfiguration next)
    {
        // Only the primary panel adds newly added inputs to the multi-window input selection.
        if (IsPrimaryPanel)
            MixerLiveConfiguration.IncludeAddedDisplayInputs(
                MultiWindowProfile?.SelectedMixerInputs,
                previous,
                next);
    }


    /// <summary>
    /// Each mixer run gets one voice-activity detector per possible input.
    /// </summary>
    private IMixerSpeechActivity GetMixerSpeechActivity() => new MixerVadActivity(MixerConfiguration.MaximumInputs);

    /// <summary>
    /// Stops the mixer without cancelling a reconfiguration in progress, and completes once both
    /// the pending start and the coordinator's stop have settled.
    /// </summary>
    private async Task StopMixerAsync()
    {
        var starting = mixerStartTask;
        StopMixer(false);
        await Task.WhenAll(starting, mixerStopTask);
    }

    /// <summary>
    /// Forgets what the stopped run left behind: its audio runtime, its configuration and the
    /// local finals kept for its translations.
    /// </summary>
    private void ClearMixerState()
    {
        mixerAudio = null;
        runningMixerConfiguration = null;
        lock (mixerTranslationSync)
            mixerLocalFinals.Clear();
    }
}
