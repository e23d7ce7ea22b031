/*
 * Applies edited mixer settings by saving them and then either adjusting the running inputs in
 * place or requesting a guarded reconnect. It also mutes or unmutes single inputs against both the
 * running and the saved configuration. Final recognition results from this user's inputs go into a
 * bounded map keyed by display and final IDs, and that map later decides message colouring and
 * whether a translation may be queued. Translations run through a coordinator begun per meeting
 * and run, and results are applied on the dispatcher only if the meeting, run and target language
 * still match. mixerTranslationSync guards that map together with the meeting, run and user it
 * belongs to, and the mixer control view is built with callbacks into these methods.
 */
using Grpc.Net.Client;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;
using WinRT;
using ZalreLia.Audio;
using ZalreLia.Audio.Mixer;
using ZalreLia.Audio.Recognition;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Speech.Results;
using ZalreLia.Services.AI;
using ZalreLia.Services.Meetings;
using ZalreLia.UI;
using ZalreLia.UI.Dialogs;
using ZalreLia.UI.Dialogs.RecordingSettings;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.MultiWindow;
using ZalreLia.UI.Shared;
using NAudio.CoreAudioApi;
using Wpf.Ui.Controls;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using CompositionTarget = System.Windows.Media.CompositionTarget;
using DataFormats = System.Windows.DataFormats;
using Drawing = System.Drawing;
using DrawingFont = System.Drawing.Font;
using DrawingFontFamily = System.Drawing.FontFamily;
using Font = System.Windows.Controls.Control;
using FontFamily = System.Windows.Media.FontFamily;
using FontStretch = System.Windows.FontStretch;
using FontStyle = System.Windows.FontStyle;
using FontStyles = System.Windows.FontStyles;
using FormattedText = System.Windows.Media.FormattedText;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Point = System.Windows.Point;
using RichTextBox = System.Windows.Controls.RichTextBox;
using Size = System.Windows.Size;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Window = System.Windows.Window;
using ZalreLia.Models;

namespace ZalreLia;

/// <summary>PanelAlert.xaml の相互作用ロジック</summary>
public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend
    , ISubtitleScriptRegistrationBackend
    , ITranscriptionBoardLifecycle, ITranscriptionBoardSettingsTarget, ITranscriptionBoardDialogHost
    , ITranscriptionBoardMeetingDialogHost, ITranscriptionBoardDictionaryTarget, ITranscriptionBoardAlternativeTextTarget, ITranscriptionBoardMessageEditingTarget
{
    /// <summary>
    /// Audio runtime and configuration of the running mixer, and the meeting, run and user its
    /// per-input translations belong to.
    /// </summary>
    private MixerAudioRuntime mixerAudio;
    private MixerConfiguration runningMixerConfiguration;
    private MixerTranslationCoordinator mixerTranslations;
    private string mixerTranslationMeeting;
    private string mixerTranslationRun;
    private UserInfo mixerTranslationUser;
    private MixerControlView mixerWorkspace;

    private void ApplyMixerConfiguration(MixerConfiguration next, bool legacyEnabled)
    {
        // A restart is only considered while the mixer is running, starting or already
        // reconfiguring; when it is idle the new settings are only saved and pushed to the audio
        // and status objects.
        var busy = mixerCoordinator != null || mixerStartup != null || MixerReconfiguring;
        // True when the saved configuration has at least one unmuted input and next has none. For
        // example, saved [unmuted, muted] and next [muted, muted] forces a restart while busy,
        // whatever RequiresRestart returns.
        var adding = AppContext.Settings.RecordingSetting.Mixer.Inputs.Any(input => !input.Muted)
            && !next.Inputs.Any(input => !input.Muted);
        var restart = busy && (adding || MixerLiveConfiguration.RequiresRestart(
            runningMixerConfiguration,
            next,
            AppContext.Settings.RecordingSetting.Lang));
        // 全入力消音のままの行追加は、行が音声へ割当たるまで音声設定の追加規則で検査しない。
        if (restart && next.Inputs.Any(input => !input.Muted)) next.Validate();

        // Both calls read the still-saved configuration as the old side, so they must run before
        // it is replaced below.
        UpdateMixerDisplaySelection(AppContext.Settings.RecordingSetting.Mixer, next);
        InvalidateMixerTranslationSettings(next);
        var persisted = next.Clone();
        // The saved object takes Enabled from legacyEnabled, the flag read when the workspace was
        // created, rather than the value next carries.
        persisted.Enabled = legacyEnabled;
        AppContext.Settings.RecordingSetting.Mixer = persisted;
        AppContext.SaveSettings();

        if (restart) RequestMixerReconfiguration();
        else
        {
            // Each input's UI slot falls back to its list position when UiSlot is null. For
            // example, a third input without UiSlot is applied to UI slot 2.
            foreach (var (input, uiSlot) in persisted.Inputs.Select((value, index) => (value, value.UiSlot ?? index)))
                SetMixerInputAudio(uiSlot, input.GainDecibels, input.Muted);
            // The full status layout is rebuilt only when the mixer is idle; while it is busy only
            // the headings are refreshed.
            if (!MixerBusy) mixerStatus.Configure(persisted);
            else mixerStatus.RefreshHeadings(persisted);
        }
        RefreshMixerDisplay();
    }

    private void RequestMixerReconfiguration()
    {
        // A runner that is still running and not canceled is reused, so repeated requests go to
        // one runner. Otherwise a new one is built around the current user and meeting.
        if (mixerReconfiguration is not { IsRunning: true, IsCanceled: false })
        {
            var user = AppContext.User;
            var meeting = MeetingId;
            // The guard (MixerRestart.IsCurrent) passes only for the same user and meeting, before
            // disposal or meeting close, while the mixer is enabled and the mic button is on; it
            // reads nothing the stop clears, so the runner starts again after stopping. The later
            // delegates report whether any saved input is unmuted, stop and clear, start, cancel
            // startup and coordinator, and report failure.
            mixerReconfiguration = new MixerReconfigurationRunner(
                new MixerRestart(this, meeting, user).IsCurrent,
                () => AppContext.Settings.RecordingSetting.Mixer.Inputs.Any(input => !input.Muted),
                async () => { await StopMixerAsync(); ClearMixerState(); },
                StartMixerAsync,
                () => { mixerStartup?.Cancel(); mixerCoordinator?.Cancel(); }, ex =>
                {
                    // A failure is shown only when the user and meeting are unchanged, and it is
                    // tagged with the status epoch current at that moment.
                    if (ReferenceEquals(AppContext.User, user)
                        && string.Equals(MeetingId, meeting, StringComparison.Ordinal))
                        mixerStatus.Fail(mixerStatus.Epoch, ex);
                });
        }
        AudioInfoTxt.Content = "ミキサー: 設定を反映するため再接続しています…";
        mixerReconfiguration!.Request();
    }

    private void SetMixerInputAudio(int uiSlot, double gain, bool muted)
    {
        // Maps the UI slot to an index in the running configuration. A negative result means the
        // input is not part of the running mixer, and no translation is cancelled then.
        var slot = MixerLiveConfiguration.SlotForUi(runningMixerConfiguration, uiSlot);
        if (muted && slot >= 0) CancelMixerInputTranslation(slot);
        mixerAudio?.Set(slot, gain, muted);
        // The session is touched only when the coordinator knows the slot and its enabled state
        // differs from the requested one, so repeating the same mute does nothing here.
        if (mixerCoordinator is { } coordinator && coordinator.TryGetInputEnabled(slot, out var enabled) && enabled != !muted)
        {
            var epoch = mixerStatus.Epoch;
            // The status shows Muted or Connecting right away under the current epoch, and the
            // async update below settles the final state.
            mixerStatus.SetState(epoch, slot, muted ? MixerInputState.Muted : MixerInputState.Starting);
            if (muted)
            {
                // 旧入力が認識済みImmutableResultを静かに送っても、会話欄へ再追加しないよう本人分だけ削除する。
                var visible = meetingMessageStore.Messages
                    .Where(message => message.Status == MessageStatusEnum.Recording
                        && message.UserCode == AppContext.User?.UserCode
                        && MixerResultIdentity.TrySlot(message.RecognitionResultId, out var messageSlot)
                        && messageSlot == slot)
                    .ToList();
                // The matches are collected with ToList first because removing from the collection
                // while enumerating it would fail.
                foreach (var message in visible) meetingMessageStore.Messages.Remove(message);
            }
            // Not awaited, so the UI thread continues while the coordinator changes the input.
            // Errors are handled inside the called method.
            _ = UpdateMixerInputSessionAsync(coordinator, epoch, slot, !muted);
        }

        var persisted = AppContext.Settings.RecordingSetting.Mixer;
        // The saved configuration is mapped separately from the running one. It is changed in
        // memory only, and no save is called here.
        var persistentSlot = MixerLiveConfiguration.SlotForUi(persisted, uiSlot);
        if (persistentSlot >= 0)
        {
            persisted.Inputs[persistentSlot].GainDecibels = gain;
            persisted.Inputs[persistentSlot].Muted = muted;
        }
    }

    private async Task UpdateMixerInputSessionAsync(MixerSessionCoordinator coordinator, long epoch, int slot, bool enabled)
    {
        var ownerUser = AppContext.User;
        var meeting = MeetingId;
        // Captures the user and meeting at call time so that late completions after a logout or
        // meeting change leave the status untouched.
        bool active() => ReferenceEquals(AppContext.User, ownerUser)
            && string.Equals(MeetingId, meeting, StringComparison.Ordinal);
        try
        {
            await coordinator.SetInputEnabledAsync(slot, enabled);
            if (!active()) return;
            // The state is written only if the coordinator still reports the requested value, so a
            // quicker opposite toggle is not overwritten. An enabled input shows Ready or
            // Connecting depending on IsInputReady.
            if (coordinator.TryGetInputEnabled(slot, out var current) && current == enabled)
                mixerStatus.SetState(epoch, slot,
                    !enabled ? MixerInputState.Muted : coordinator.IsInputReady(slot) ? MixerInputState.Recognizing : MixerInputState.Starting);
        }
        catch (OperationCanceledException) when (!active() || !coordinator.TryGetInputEnabled(slot, out var current) || !current)
        {
        }
        catch (Exception ex)
        {
            // This branch also receives a cancellation whose filter failed, meaning the input is
            // still enabled for the same user and meeting. That case is treated as a start failure
            // too.
            if (active() && coordinator.TryGetInputEnabled(slot, out var current) && current)
            {
                mixerStatus.Fail(epoch, MixerFailureException.Input(slot, "認識開始", ex));
                // A failing input stops the whole microphone session and unchecks its button, and
                // the status overview replaces the info text.
                MicButton.IsChecked = false;
                StopMic();
                AudioInfoTxt.Content = mixerStatus.Overview;
            }
        }
    }

    private MixerInput CurrentMixerInput(int slot, MixerInput fallback)
    {
        // Looks up the saved input whose UI slot, either UiSlot or list index, equals fallback's
        // UiSlot or else slot. Example: fallback.UiSlot null and slot 1 finds the saved input at
        // UI slot 1, and fallback is returned when none matches.
        var uiSlot = fallback.UiSlot ?? slot;
        return AppContext.Settings.RecordingSetting.Mixer.Inputs
            .Select((input, index) => (Input: input, UiSlot: input.UiSlot ?? index))
            .FirstOrDefault(value => value.UiSlot == uiSlot).Input ?? fallback;
    }

    private void BeginMixerTranslation(string meeting, string run, UserInfo user)
    {
        // The coordinator is created once and reused across runs.
        mixerTranslations ??= new MixerTranslationCoordinator(ChatGPTManage.RequestTranslation);
        lock (mixerTranslationSync)
        {
            // Clearing the map and recording the meeting, run and user under one lock makes
            // TryLocalMixerFinal reject messages from an earlier meeting or user.
            mixerLocalFinals.Clear();
            mixerTranslationMeeting = meeting;
            mixerTranslationRun = run;
            mixerTranslationUser = user;
        }
        mixerTranslations.Begin(meeting, run);
    }

    private void RegisterMixerFinal(string? displayId, string finalId, int slot, MixerInput input)
    {
        // Indexes the saved inputs directly by slot. A missing input gives null, which also
        // returns, so only an existing unmuted input is registered.
        if (GetMixerInput(slot)?.Muted != false) return;
        var recording = GetEffectiveRecordingSetting();
        var copy = input.Clone();
        copy.RecognitionLanguage = MixerLanguageCatalog.Source(input, recording.Lang);
        // The copy stores the resolved languages; -1 marks an input with no translation target.
        copy.TranslationLanguage = MixerLanguageCatalog.Target(input, recording.IsTranslationEnable, recording.TranslationLang) ?? -1;
        lock (mixerTranslationSync)
        {
            // Keeps the map near 508 entries. Each pass removes every key sharing the first
            // enumerated value's CanonicalId, so the display and final keys of one result leave
            // together.
            while (mixerLocalFinals.Count > 508)
            {
                var oldest = mixerLocalFinals.Values.First().CanonicalId;
                foreach (var key in mixerLocalFinals.Where(x => x.Value.CanonicalId == oldest).Select(x => x.Key).ToArray())
                    mixerLocalFinals.Remove(key);
            }
            // CanonicalId is displayId when present, else finalId. Both keys point to the same
            // object, so lookups by either ID find one entry and SameLocalMixerResult treats them
            // as equal.
            var value = new LocalMixerFinal(slot, copy, string.IsNullOrWhiteSpace(displayId) ? finalId : displayId!);
            if (!string.IsNullOrWhiteSpace(displayId)) mixerLocalFinals[displayId] = value;
            if (!string.IsNullOrWhiteSpace(finalId)) mixerLocalFinals[finalId] = value;
        }
    }

    /// <summary>
    /// Returns null when the mixer or its inputs are null or the index is out of range, including
    /// the negative result of SlotForUi.
    /// </summary>
    private MixerInput? GetMixerInput(int slot) => AppContext.Settings.RecordingSetting.Mixer?.Inputs?.ElementAtOrDefault(slot);

    private MixerInput? GetMixerInputByUiSlot(int slot)
    {
        return GetMixerInput(MixerLiveConfiguration.SlotForUi(AppContext.Settings.RecordingSetting.Mixer, slot));
    }

    private bool TryLocalMixerFinal(DisplayMessage? message, out LocalMixerFinal? local)
    {
        local = null;
        // Accepts only messages from the user and meeting recorded by BeginMixerTranslation, while
        // the mixer is enabled and the panel is neither disposed nor closing, and only if the
        // message has a recognition result ID.
        if (!MixerEnabled || mIsDisposed || isMeetingClosing || MeetingId != mixerTranslationMeeting
            || !ReferenceEquals(AppContext.User, mixerTranslationUser) || message?.UserCode != mixerTranslationUser?.UserCode
            || string.IsNullOrWhiteSpace(message?.RecognitionResultId)) return false;
        lock (mixerTranslationSync)
            return mixerLocalFinals.TryGetValue(message.RecognitionResultId, out local);
    }

    private bool IsLocalMixerFinal(DisplayMessage? message) => TryLocalMixerFinal(message, out _);

    private bool SameLocalMixerResult(string? left, string? right)
    {
        // True only when both IDs are registered and share a CanonicalId, such as the display and
        // final ID of one recognized phrase.
        lock (mixerTranslationSync)
            return left != null && right != null && mixerLocalFinals.TryGetValue(left, out var leftFinal)
                && mixerLocalFinals.TryGetValue(right, out var rightFinal) && leftFinal.CanonicalId == rightFinal.CanonicalId;
    }

    private void CancelMixerInputTranslation(int slot)
    {
        // Besides cancelling queued work, the slot's finals are marked as not allowed, so
        // QueueMixerTranslation skips them if they are queued again later.
        mixerTranslations?.CancelInput(slot);
        lock (mixerTranslationSync)
            foreach (var final in mixerLocalFinals.Values.Where(x => x.Slot == slot))
                final.TranslationAllowed = false;
    }

    private void CancelMixerTranslations()
    {
        // Same as the per-input cancel, applied to every slot and every registered final.
        mixerTranslations?.CancelAll();
        lock (mixerTranslationSync)
            foreach (var final in mixerLocalFinals.Values)
                final.TranslationAllowed = false;
    }

    private void InvalidateMixerTranslationSettings(MixerConfiguration? next)
    {
        var old = AppContext.Settings.RecordingSetting.Mixer;
        // Compares inputs by position up to the longer list. A slot is cancelled when a language
        // changes, the input is muted, or it no longer exists; for example, going from two inputs
        // to one cancels index 1.
        for (var i = 0; i < Math.Max(old?.Inputs?.Count ?? 0, next?.Inputs?.Count ?? 0); i++)
        {
            var before = old?.Inputs?.ElementAtOrDefault(i);
            var after = next?.Inputs?.ElementAtOrDefault(i);
            if (before?.RecognitionLanguage != after?.RecognitionLanguage
                || before?.TranslationLanguage != after?.TranslationLanguage || after?.Muted != false)
                CancelMixerInputTranslation(i);
        }
    }

    private void ApplyMixerMessagePresentation(DisplayMessage message)
    {
        // Only this user's messages that are not managed display messages are styled, and only
        // while the mixer is enabled.
        if (IsManagedDisplayMessage(message) || !MixerEnabled || message?.UserCode != AppContext.User?.UserCode) return;
        var slot = message.MixerInputSlot;
        // A message without a slot takes it from its registered final, using the input's UiSlot or
        // else the slot index.
        if (slot is null && TryLocalMixerFinal(message, out var local)) slot = local!.Input.UiSlot ?? local.Slot;
        if (slot is not { } uiSlot) return;
        var input = GetMixerInputByUiSlot(uiSlot);
        if (input == null)
        {
            // When the input was removed, the brush stored on the message is reused for both text
            // colours so the message keeps its earlier colour.
            if (message.MixerTextBrush is not null) message.PanelTextColor = message.PanelTranslateTextColor = message.MixerTextBrush;
            ApplySubtitleScriptTextColor(message);
            return;
        }
        // Stores the UI slot on the message, so later refreshes find it without the final map.
        message.MixerInputSlot = uiSlot;
        var recording = GetEffectiveRecordingSetting();
        MixerMessageAppearance.Apply(message, input, recording.IsTranslationEnable, recording.TranslationLang);
        ApplySubtitleScriptTextColor(message);
    }

    private void RefreshMixerMessageStyles()
    {
        if (!MixerEnabled || meetingMessageStore.Messages is null) return;
        // Only messages tied to an input, directly or through the final map, are restyled.
        foreach (var message in meetingMessageStore.Messages.Where(message => message.MixerInputSlot is not null || IsLocalMixerFinal(message)))
        {
            // 保存済みの基本色に戻してから、行色とスクリプト色を再合成する。
            ApplyMessageDisplayColor(message);
            ApplyMixerMessagePresentation(message);
            // The colours were changed in place, so every binding is told to read them again.
            message.NotifyAllPropertiesChanged();
        }
    }

    private void QueueMixerTranslation(DisplayMessage message)
    {
        // Called from recognition threads too, so the call re-posts itself to the UI thread before
        // reading settings and messages.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => QueueMixerTranslation(message)); return; }
        // Skips messages that are not final, already have a script translation, are unknown to the
        // map, were cancelled, or belong to a muted or removed input.
        if (message?.Status != MessageStatusEnum.Final || message.HasScriptTranslation || !TryLocalMixerFinal(message, out var local) || local is null || !local.TranslationAllowed
            || GetMixerInput(local.Slot)?.Muted != false) return;
        var recording = GetEffectiveRecordingSetting();
        var target = MixerLanguageCatalog.Target(local.Input, recording.IsTranslationEnable, recording.TranslationLang);
        if (target is null) return;
        // Uses the language reported with the result when present, otherwise the recognition
        // language stored when the final was registered.
        var source = string.IsNullOrWhiteSpace(message.RawLanguage)
            ? local.Input.RecognitionLanguage!.Value.GetSocketLang() : message.RawLanguage;
        var destination = target.Value.GetSocketLang();
        // A translation whose source and target give the same protocol language code is not
        // requested.
        if (YyTranslationProtocol.LanguageCode(source) == YyTranslationProtocol.LanguageCode(destination)) return;
        // The key carries meeting, run, slot and canonical ID, which TranslateMixerFinalAsync
        // checks before applying the result. The raw content is used when present, else the
        // displayed content.
        var request = new MixerTranslationRequest(new(MeetingId, mixerTranslationRun, local.Slot, local.CanonicalId), message.RawContent ?? message.Content, source, destination);
        _ = TranslateMixerFinalAsync(request, target.Value);
    }

    private async Task TranslateMixerFinalAsync(MixerTranslationRequest request, int target)
    {
        try
        {
            var translations = mixerTranslations;
            // A null result means there is nothing to apply.
            var result = await translations!.RequestAsync(request); if (result is null) return;
            // MixerTranslationDelivery drops a superseded result, or one whose meeting, mixer mode,
            // user, input or target has changed, before it updates the message.
            await Dispatcher.InvokeAsync(() =>
                new MixerTranslationDelivery(translations, result, new MixerTranslationScope(this, request, target)).Apply());
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { ClsLog.Error(ex); }
    }

    /// <summary>
    /// Builds from a snapshot of the participants, excluding this user and blank user codes, with
    /// one entry per user code compared ordinally. The name is the first non-blank of
    /// user_name_constanst or Name, with a fixed default, and the list is sorted by name.
    /// </summary>
    private IReadOnlyList<MixerParticipantChoice> GetMixerParticipantChoices() => participants.ToArray()
        .Where(participant => participant is not null && !string.IsNullOrWhiteSpace(participant.user_code)
            && participant.user_code != AppContext.User?.UserCode)
        .GroupBy(participant => participant.user_code, StringComparer.Ordinal)
        .Select(group => new MixerParticipantChoice(group.Key, group.Select(participant => participant.user_name_constanst ?? participant.Name).FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ?? "参加者"))
        .OrderBy(participant => participant.Name).ToArray();

    internal MixerControlView CreateMixerWorkspace()
    {
        // The workspace may only be built while the mixer startup mode is active for the current
        // user.
        ApplicationModePolicy.RequireActive(AppContext.User, ApplicationStartupMode.Mixer);
        UpdateMixerDisplaySelection(null, AppContext.Settings.RecordingSetting.Mixer);
        RefreshMixerDisplay();
        var ownerUser = AppContext.User;
        // Read once here and passed to every later ApplyMixerConfiguration call from this
        // workspace.
        var legacyEnabled = AppContext.Settings.RecordingSetting.Mixer?.Enabled == true;
        // The audio factory returns the running mixerAudio, or a new runtime from the saved
        // settings when they are enabled, else null. Gain from the view is clamped to the
        // configuration's minimum and maximum before it is applied.
        // The ownership observer ties every callback of the view to this user and panel.
        var observer = new MixerOwnershipObserver(this, ownerUser, legacyEnabled);
        var workspace = new MixerControlView(
            ApplicationModePolicy.MixerInputs(AppContext.Settings.RecordingSetting.Mixer),
            WasapiMixerCapture.Enumerate(DataFlow.Capture),
            WasapiMixerCapture.Enumerate(DataFlow.Render), mixerStatus,
            () => observer.Runtime ?? (AppContext.Settings.RecordingSetting.Mixer?.Enabled == true
                ? new MixerAudioRuntime(AppContext.Settings.RecordingSetting.Mixer, GetMixerSpeechActivity) : null),
            () => observer.IsBusy,
            observer.Start, observer.RequestMasterStart,
            (index, gain, muted) => observer.SetInputAudio(index, double.Clamp(gain, MixerConfiguration.MinGainDecibels,
                MixerConfiguration.MaxGainDecibels), muted), observer.SetCrosstalkMode,
            observer.IsCurrent,
            observer.CanControl,
            true,
            null,
            null,
            observer.RecognitionLanguage,
            null,
            () => (WasapiMixerCapture.Enumerate(DataFlow.Capture), WasapiMixerCapture.Enumerate(DataFlow.Render)),
            () => observer.IsReconfiguring,
            GetMixerParticipantChoices);
        // Wires the view's display-settings button to the screen selector for the main panel's
        // display settings.
        workspace.Console.UseDisplaySettingsAction(
            observer.OpenSettings,
            MultiWindowText.WindowSettings, MultiWindowText.Title);
        mixerWorkspace = workspace;
        return workspace;
    }

    /// <summary>
    /// The primary panel is always index 0; other panels use their stored secondary index.
    /// </summary>
    internal int MultiWindowIndex => IsPrimaryPanel ? 0 : secondaryPanelIndex;

    /// <summary>標準モードのパネル表示設定。受付モードでは null。</summary>
    internal SecondaryPanelSetting? MultiWindowProfile => UsesStandardModeFeatures
        && !ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Reception)
        ? multiWindowProfile ?? (!IsPrimaryPanel ? null : AppContext.Settings.MainPanelDisplaySetting
            ??= ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Mixer) ? new SecondaryPanelSetting() : null)
        : null;

    /// <summary>
    /// True exactly when a multi-window message collection is attached to this panel.
    /// </summary>
    internal bool IsManagedDisplay => multiWindowMessages != null;
}
