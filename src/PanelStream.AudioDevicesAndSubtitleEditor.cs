/*
 * Runs the audio-device and subtitle-editor side of the caption panel. At startup it fills in any
 * missing microphone or system-output device from the Windows defaults and shows both names.
 * Device-change events are moved onto the UI thread, refresh that label, may restart recognition,
 * and show a device popup after a debounce timer. A single editor session and window are kept per
 * meeting and user. Recognised remarks, streaming text and message-store additions are sent to
 * that session on the dispatcher, and each script-line save is passed to the matcher only while
 * that session is still current.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZalreLia.Audio.Capture;
using ZalreLia.Audio.Mixer;
using ZalreLia.Controls;
using ZalreLia.UI.Shared;
using ZalreLia.Contanst;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Models;
using ZalreLia.Speech.AlternativeText;
using ZalreLia.Speech.RenlaNorRecognition;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.UI.Dialogs;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.Panels;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Settings;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Reactive.Bindings;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Win32.Foundation;
using Windows.Win32.System.Threading;
using WinRT;
using Wpf.Ui.Controls;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace ZalreLia
{
    public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend, IDisposable, ITranscriptionBoardLifecycle, ITranscriptionBoardSettingsTarget, ITranscriptionBoardDialogHost, ITranscriptionBoardMeetingDialogHost, ITranscriptionBoardDictionaryTarget, ITranscriptionBoardAlternativeTextTarget, ITranscriptionBoardMessageEditingTarget
    {
        private const string UnknownDeviceName = "不明なデバイス";
        private DispatcherTimer _devicePopupTimer;
        private CInOutAudioDeviceMsg cInOutAudioDeviceMsg;
        /// <summary>
        /// The subtitle editor of this board, the user it was opened for and its window.
        /// </summary>
        internal SubtitleEditorSession subtitleEditorSession;
        private UserInfo subtitleEditorUser;
        private SubtitleEditorWindow subtitleEditorWindow;

        /// <summary>
        /// Matches a voice to a language by the voice's culture prefix or, failing that, by
        /// case-insensitive fragments of its name; for example a culture of "ja-JP" or a name
        /// containing "Haruka" both match jp. A null voice gives false, and a null culture or name
        /// becomes an empty string, which matches none of the prefixes.
        /// </summary>
        bool IsVoiceMatchForLanguage(System.Speech.Synthesis.VoiceInfo voiceInfo, LangEnumes language)
        {
            if (voiceInfo == null)
            {
                return false;
            }

            var culture = voiceInfo.Culture?.Name ?? string.Empty;
            var name = voiceInfo.Name ?? string.Empty;

            // Culture checks are prefix tests, so "en" covers "en-US" and "en-GB". The zh arm
            // accepts only "zh-CN" or exactly "zh", so a "zh-TW" culture falls to tw instead. The
            // default arm takes the part of the speech-to-text code before the first '-', so a
            // code of the form "xx-VELVERO" is tested as the prefix "xx".
            return language switch
            {
                LangEnumes.jp => culture.StartsWith("ja", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Haruka", "Ayumi", "Ichiro", "Sayaka", "Japanese"),
                LangEnumes.en or LangEnumes.gb or LangEnumes.ei => culture.StartsWith("en", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Zira", "David", "Mark", "Aria", "Guy", "Jenny", "English"),
                LangEnumes.zh => culture.StartsWith("zh-CN", StringComparison.OrdinalIgnoreCase)
                                 || culture.Equals("zh", StringComparison.OrdinalIgnoreCase)
                                 || (ContainsAny(name, "Chinese", "Xiaoxiao", "Xiaoyi", "Yunxi")
                                     && !culture.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase)
                                     && !culture.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase)
                                     && !culture.StartsWith("yue", StringComparison.OrdinalIgnoreCase)),
                LangEnumes.tw => culture.StartsWith("zh-TW", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Hsiao", "Taiwan", "Chinese Traditional"),
                LangEnumes.hk => culture.StartsWith("yue", StringComparison.OrdinalIgnoreCase)
                                 || culture.StartsWith("zh-HK", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Cantonese", "Hong Kong"),
                LangEnumes.kr => culture.StartsWith("ko", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Korean"),
                LangEnumes.vi => culture.StartsWith("vi", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Vietnamese"),
                LangEnumes.pt or LangEnumes.br => culture.StartsWith("pt", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Portuguese"),
                LangEnumes.es => culture.StartsWith("es", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Spanish"),
                LangEnumes.de => culture.StartsWith("de", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "German"),
                LangEnumes.fr => culture.StartsWith("fr", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "French"),
                LangEnumes.it => culture.StartsWith("it", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Italian"),
                LangEnumes.ua => culture.StartsWith("uk", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Ukrainian"),
                LangEnumes.tr => culture.StartsWith("tr", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Turkish"),
                LangEnumes.id => culture.StartsWith("id", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Indonesian"),
                LangEnumes.th => culture.StartsWith("th", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Thai"),
                LangEnumes.mm => culture.StartsWith("my", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Myanmar", "Burmese"),
                LangEnumes.fi => culture.StartsWith("fi", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Finnish"),
                LangEnumes.cs => culture.StartsWith("cs", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Czech"),
                LangEnumes.da => culture.StartsWith("da", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Danish"),
                LangEnumes.ru => culture.StartsWith("ru", StringComparison.OrdinalIgnoreCase)
                                 || ContainsAny(name, "Russian"),
                _ => culture.StartsWith(
                        language.GetSpeechToTextLang().Split('-')[0],
                        StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Returns true when any non-blank candidate occurs anywhere in value, ignoring case. It
        /// gives false for a blank value or a null candidate array and skips blank candidates, so
        /// it never throws on missing voice data.
        /// </summary>
        static bool ContainsAny(string value, params string[] candidates)
        {
            return !string.IsNullOrWhiteSpace(value)
                   && candidates != null
                   && candidates.Any(candidate =>
                       !string.IsNullOrWhiteSpace(candidate)
                       && value.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private void ApplyInitialAudioDeviceSettings()
        {
            // Runs before the defaults below, and those fill only ids that are still empty, so a
            // device it has already resolved is never replaced by the system default.
            AudioDeviceStartupResolver.EnsureResolved();
            ApplyDefaultAudioDeviceIfMissing(DataFlow.Capture);     // Mic
            ApplyDefaultAudioDeviceIfMissing(DataFlow.Render);      // System Out

            // The label is built after both defaults are applied, so it shows a name even when a
            // device was chosen just now or marked as none.
            AudioInfoTxt.Content = string.Format(
                Properties.Resources.DeviceInfo,
                AppContext.Settings.RecordingSetting.MicName,
                AppContext.Settings.RecordingSetting.SystemOutName
                );
        }

        private void AudioDeviceSettingsService_SettingsChanged(
            object sender,
            AudioDeviceSettingsChangedEventArgs e)
        {
            try
            {
                // Device events can arrive on a non-UI thread, so the handler queues itself again
                // on the dispatcher with the same arguments and runs its body only there.
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(new Action(() => AudioDeviceSettingsService_SettingsChanged(sender, e)));
                    return;
                }

                // While the mixer is enabled, the whole event is ignored: the label is not
                // refreshed and recognition is not restarted.
                if (MixerEnabled)
                {
                    return;
                }

                AudioInfoTxt.Content = string.Format(
                    Properties.Resources.DeviceInfo,
                    AppContext.Settings.RecordingSetting.MicName,
                    AppContext.Settings.RecordingSetting.SystemOutName);

                // A restart happens only when the event asks for one and the panel is visible and
                // not disposed; otherwise only the label is updated.
                if (!e.RequiresRecognitionRestart || !IsVisible || mIsDisposed)
                {
                    return;
                }

                ChangeSpeechConfigProcess(false, true, false);

                // The popup is shown only for system-raised changes that actually changed the
                // selected device, and it goes through the debounce timer rather than being shown
                // at once.
                if (e.IsSystemNotification && e.DeviceSelectionChanged)
                {
                    ScheduleAudioPopupDebounced();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failure here does not propagate back to
                // whatever raised the settings event.
                ClsLog.Error(ex);
            }
        }

        /// <summary>
        /// Fills in the microphone (Capture) or system output (Render) setting only when its id is
        /// null or empty, taking the default Console endpoint.
        /// </summary>
        void ApplyDefaultAudioDeviceIfMissing(DataFlow flow)
        {
            var recordingSetting = AppContext.Settings.RecordingSetting;
            var isMic = flow == DataFlow.Capture;

            var currentId = isMic ? recordingSetting.Id : recordingSetting.SystemOutId;
            if (!string.IsNullOrEmpty(currentId))
                return;

            using var defaultDevice = TryGetDefaultEndpoint(flow, Role.Console);
            if (defaultDevice is null)
            {
                // With no default endpoint, the id is set to the literal string "null" and the
                // device is disabled. Because that string is not empty, later calls skip this flow
                // instead of looking up the default again, and RestartSpeechToText reads the same
                // literal as meaning no device.
                if (isMic)
                {
                    recordingSetting.Id = "null";
                    recordingSetting.MicName = Properties.Resources.None;
                    recordingSetting.IsMicEnable = false;
                }
                else
                {
                    recordingSetting.SystemOutId = "null";
                    recordingSetting.SystemOutName = Properties.Resources.None;
                    recordingSetting.IsSystemOutEnable = false;
                }
                return;
            }

            if (isMic)
            {
                recordingSetting.Id = defaultDevice.ID;
                recordingSetting.MicName = GetSafeFriendlyName(defaultDevice);
                recordingSetting.IsMicEnable = true;
            }
            else
            {
                recordingSetting.SystemOutId = defaultDevice.ID;
                recordingSetting.SystemOutName = GetSafeFriendlyName(defaultDevice);
                recordingSetting.IsSystemOutEnable = true;
            }
        }

        /// <summary>
        /// As an async void method, its exceptions would otherwise surface on the dispatcher, so
        /// the whole body is wrapped and logged.
        /// </summary>
        private async void RestartSpeechToText()
        {
            try
            {
                // Stopping runs on the UI thread and is awaited before the short pause, so the
                // stop has finished before the button is turned back on.
                await Application.Current.Dispatcher.InvokeAsync(StopMic);

                await Task.Delay(100);

                // Recognition is turned back on only when at least one of the two device ids is
                // not the "null" no-device marker, and only by checking the mic toggle button.
                if (AppContext.Settings.RecordingSetting.Id != "null"
                    || AppContext.Settings.RecordingSetting.SystemOutId != "null")
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        MicButton.IsChecked = true;
                        MicButton.Focus();
                    });
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        private void ScheduleAudioPopupDebounced()
        {
            // Quiet state cancels any pending popup rather than deferring it, so a device change
            // made during quiet state never produces a popup later.
            if (quietState.Active)
            {
                _devicePopupTimer?.Stop();
                return;
            }

            // The timer is created lazily and its Tick handler is attached once, so repeated
            // scheduling never stacks handlers.
            if (_devicePopupTimer is null)
            {
                _devicePopupTimer = new DispatcherTimer
                {
                    Interval = _coalesceWindow
                };

                _devicePopupTimer.Tick += (_, __) => ShowAudioDevicePopup();
            }

            // Stop followed by Start restarts the interval, so a burst of events coalesces into
            // one popup: with a window of W, events at 0, 0.2 and 0.4 s give a single popup at 0.4
            // s plus W.
            _devicePopupTimer.Stop();
            _devicePopupTimer.Start();
        }

        private void ShowAudioDevicePopup()
        {
            // DispatcherTimer repeats by default, so stopping it here makes each scheduled popup
            // fire once.
            _devicePopupTimer?.Stop();

            try
            {
                // Any earlier popup is closed first so at most one device popup is open; the field
                // is cleared in finally even when closing throws.
                if (cInOutAudioDeviceMsg is not null && !cInOutAudioDeviceMsg.IsClosed)
                {
                    try
                    {
                        cInOutAudioDeviceMsg.CloseImediately();
                    }
                    catch (Exception ex)
                    {
                        ClsLog.Error(ex);
                    }
                    finally
                    {
                        cInOutAudioDeviceMsg = null;
                    }
                }

                // Visibility, disposal and quiet state are checked again because any of them may
                // have changed during the debounce delay.
                if (IsVisible
                    && !mIsDisposed
                    && !quietState.Active)
                {
                    cInOutAudioDeviceMsg = PopupHelper.ShowInOutAudioDevicePopup(
                        AppContext.Settings.RecordingSetting.MicName,
                        AppContext.Settings.RecordingSetting.SystemOutName,
                        this);
                }
            }
            catch (Exception ex)
            {
                // On any failure the field is cleared so the next call does not try to close a
                // popup that may never have been shown.
                ClsLog.Error(ex);
                cInOutAudioDeviceMsg = null;
            }
        }

        /// <summary>
        /// Returns UnknownDeviceName for a null device, a blank name, or an exception while reading
        /// FriendlyName, so callers always get a non-empty display name.
        /// </summary>
        private string GetSafeFriendlyName(MMDevice? device)
        {
            if (device is null)
                return UnknownDeviceName;

            try
            {
                return string.IsNullOrWhiteSpace(device.FriendlyName)
                    ? UnknownDeviceName
                    : device.FriendlyName;
            }
            catch (Exception ex)
            {
                ClsLog.Warn(ex.ToString());
                return UnknownDeviceName;
            }
        }

        /// <summary>
        /// GetDefaultAudioEndpoint throws when no default endpoint exists for the flow and role;
        /// that is logged as a warning and returned as null, which the caller treats as no device.
        /// </summary>
        private MMDevice? TryGetDefaultEndpoint(DataFlow flow, Role role)
        {
            try
            {
                return App.DeviceEnumerator.GetDefaultAudioEndpoint(flow, role);
            }
            catch (Exception ex)
            {
                ClsLog.Warn(ex.ToString());
                return null;
            }
        }

        internal bool OpenSubtitleEditor(Window? placementReference)
        {
            // The editor opens only for the primary panel in standard mode with a live, visible
            // meeting that has a real id; the "{***}" literal is refused alongside blank ids.
            if (!UsesStandardModeFeatures
                || !IsPrimaryPanel
                || mIsDisposed
                || isMeetingClosing
                || !IsVisible
                || string.IsNullOrWhiteSpace(MeetingId)
                || MeetingId == "{***}")
            {
                return false;
            }

            // A session that is inactive, belongs to another meeting or user object, or outlived
            // disposal is closed and replaced, so a session is never reused across meetings or
            // sign-ins.
            if (!IsSubtitleEditorCurrent(subtitleEditorSession))
            {
                CloseSubtitleEditorSession();
                // The user object is recorded here because IsSubtitleEditorCurrent later compares
                // it by reference with AppContext.User.
                subtitleEditorUser = AppContext.User;
                subtitleEditorSession = new SubtitleEditorSession(
                    MeetingId,
                    this,
                    SaveSubtitleScriptLineColor,
                    SaveSubtitleScriptLineSpeaker,
                    SaveSubtitleScriptLineTranslation,
                    SaveSubtitleScriptIncludeTranslation,
                    SaveSubtitleScriptLineSpeakerAppearance,
                    SaveSubtitleScriptLineAvatar)
                {
                    IsScriptPreparationMode = true
                };
                // Handlers are attached before the script and messages are loaded, so presentation
                // and visibility changes raised during loading already reach the panel.
                subtitleEditorSession.ScriptPresentationChanged += RefreshSubtitleScriptPresentation;
                subtitleEditorSession.PropertyChanged += SubtitleEditorPublicationModeChanged;
                subtitleEditorSession.UtteranceVisibilityChanged += ApplySubtitleEditorVisibility;
                RefreshSubtitleEditorMixerInputs();
                subtitleEditorSession.LoadScript(matcher?.ExportState());
                // The store is subscribed first and then its current messages are replayed from a
                // ToArray copy, so the loop works on a fixed snapshot while new additions go
                // through SubtitleEditorMessagesChanged.
                meetingMessageStore.Messages.CollectionChanged += SubtitleEditorMessagesChanged;
                foreach (var message in meetingMessageStore.Messages.ToArray())
                {
                    ObserveSubtitleEditorMessage(message);
                }
            }

            if (subtitleEditorWindow is null)
            {
                // The input meter is switched on only without the mixer, matching the last
                // constructor argument, and the Closed handler switches it off again.
                if (speechToTextByRENLANOR is not null && !MixerEnabled)
                {
                    speechToTextByRENLANOR.IsMicrophoneInputMeterEnabled = true;
                }

                subtitleEditorWindow = new SubtitleEditorWindow(
                    subtitleEditorSession,
                    () => IsRecognitionEnabled,
                    SetRecognitionEnabled,
                    // Labels the microphone-input meter by the effective recording setting.
                    () => GetEffectiveRecordingSetting().IsMicEnable
                        ? (GetEffectiveRecordingSetting().MicName ?? "マイク")
                        : "マイク無効",
                    () =>
                    {
                        // Reports negative infinity, meaning silence, whenever the effective mic
                        // is disabled or recognition is off, so the meter never shows a stale
                        // level.
                        if (!GetEffectiveRecordingSetting().IsMicEnable || !IsRecognitionEnabled)
                        {
                            return double.NegativeInfinity;
                        }
                        return speechToTextByRENLANOR?.MicrophoneInputDbfs ?? double.NegativeInfinity;
                    },
                    () => MeetingName.Text,
                    this,
                    !MixerEnabled);
                subtitleEditorWindow.SetInitialLocation(placementReference);
                // Clearing the field on close makes the next call build a new window around the
                // session, which survives the close.
                subtitleEditorWindow.Closed += (_, __) =>
                {
                    subtitleEditorWindow = null;
                    if (speechToTextByRENLANOR is not null)
                    {
                        speechToTextByRENLANOR.IsMicrophoneInputMeterEnabled = false;
                    }
                };
                subtitleEditorWindow.Show();
            }

            // A minimized window is restored before activation, so reopening always brings the
            // existing editor into view instead of creating a second one.
            if (subtitleEditorWindow.WindowState == WindowState.Minimized)
            {
                subtitleEditorWindow.WindowState = WindowState.Normal;
            }
            subtitleEditorWindow.Activate();
            return true;
        }

        /// <summary>
        /// A session counts as current only when it is active, is the panel's own instance, matches
        /// the current meeting id, and was opened for the exact current user object, and the panel
        /// is neither disposed nor closing.
        /// </summary>
        bool IsSubtitleEditorCurrent(SubtitleEditorSession? session)
        {
            return session is { IsActive: true }
                && ReferenceEquals(session, subtitleEditorSession)
                && !mIsDisposed
                && !isMeetingClosing
                && session.MeetingId == MeetingId
                && ReferenceEquals(subtitleEditorUser, AppContext.User);
        }

        /// <summary>
        /// Only final ordinary remarks (RemarkType 0) from the local user are re-timed, and only
        /// when the session has a reviewed order for the remark's uid, remark id and recognition
        /// result id.
        /// </summary>
        void ApplyReviewedSpeechOrder(DisplayMessage message)
        {
            var session = subtitleEditorSession;
            if (message.Status != MessageStatusEnum.Final
                || message.RemarkType != RemarkTypeEnum.NonRemark
                || !IsSubtitleEditorCurrent(session))
            {
                return;
            }

            if (message.UserCode == AppContext.User?.UserCode
                && session!.TryGetReviewedSpeechOrder(
                    message.RecognitionRemarkUid,
                    message.RemarkID,
                    message.RecognitionResultId,
                    out var speechAt,
                    out var displayOrderAt,
                    out var utteranceNumber))
            {
                // The message's timestamp is overwritten with the reviewed speech time, and the
                // utterance number and display-order time are stored next to it.
                message.DateTime = speechAt;
                message.ReviewedUtteranceNumber = utteranceNumber;
                message.ReviewedDisplayOrderTime = displayOrderAt;
            }
        }

        /// <summary>
        /// Returns true when the remark is held for the editor rather than sent straight on. When
        /// the session is no longer current it still returns true if the panel is disposed or
        /// closing, or if that stale session required confirmation.
        /// </summary>
        private bool TryHoldSubtitleRemark(string uid,
            string text,
            string language,
            long duration,
            DateTime spokenAt,
            string speaker,
            List<string>? dictionaryResults,
            string streamingDisplayId,
            bool allowScriptMatch = false)
        {
            var session = subtitleEditorSession;
            if (!IsSubtitleEditorCurrent(session))
            {
                return mIsDisposed || isMeetingClosing || (session?.RequireConfirmation ?? false);
            }

            // Mode and routing version are captured before the reservation, so the queued
            // processing below uses the values in force when the remark arrived even if they
            // change before it runs.
            var capturedMode = session!.PublicationMode;
            var capturedVersion = session.RoutingVersion;
            // A false result means the session does not require confirmation for this uid; nothing
            // is reserved in the transport and the remark is not held.
            if (!session.ReserveIfConfirmationRequired(uid))
            {
                return false;
            }
            // The transport reserves an order slot for the display id and uid; the flag is true
            // only when the text starts with the ⌨ character, and null text gives false.
            meetingTransport.ReserveRemarkOrder(
                streamingDisplayId,
                uid,
                text?.StartsWith("⌨", StringComparison.Ordinal) ?? false);

            // Mixer-row routing slot of the result; null means a non-mixer input.
            int? mixerInputSlot = null;
            // Only mixer result ids yield a slot. For example, tapped slot 2 with an input whose
            // UiSlot is 5 gives 5, a null UiSlot gives 2, and no input at index 2 leaves the slot
            // null.
            if (MixerResultIdentity.TrySlot(streamingDisplayId, out var tappedInputSlot))
            {
                // The input's UiSlot wins over the tapped slot when it is set.
                var input = runningMixerConfiguration?.Inputs.ElementAtOrDefault(tappedInputSlot);
                if (input is not null)
                {
                    mixerInputSlot = input.UiSlot ?? tappedInputSlot;
                }
            }
            // The raw speaker is kept and a display speaker is derived: a blank speaker becomes
            // the fixed self label; null dictionary results become an empty array.
            var pendingRemark = new SubtitlePendingRemark(uid,
                text,
                language,
                duration,
                spokenAt,
                speaker,
                string.IsNullOrWhiteSpace(speaker) ? "自分" : speaker,
                (dictionaryResults ?? []).ToArray(),
                streamingDisplayId)
            {
                MixerInputSlot = mixerInputSlot,
            };
            // Processing is queued on the dispatcher and checks again that the session is still
            // current, so a remark that arrives while the editor closes is dropped instead of
            // reaching a dead session.
            Dispatcher.InvokeAsync(() =>
            {
                if (IsSubtitleEditorCurrent(session))
                {
                    session!.ProcessRecognition(pendingRemark, capturedMode, capturedVersion, allowScriptMatch);
                }
            });
            return true;
        }

        bool IsSubtitleScriptMode => IsSubtitleEditorCurrent(subtitleEditorSession)
            && subtitleEditorSession!.IsScriptMode;

        void ObserveSubtitleEditorStreaming(string text,
            int status,
            string language,
            string streamId,
            string userCode,
            string userName,
            DateTime spokenAt,
            bool fromLocalRecognition = false)
        {
            var session = subtitleEditorSession;
            if (!IsSubtitleEditorCurrent(session))
            {
                return;
            }

            // Whether the text is local is decided on the calling thread, before any hop to the
            // dispatcher.
            var isLocal = userCode == AppContext.User?.UserCode;
            if (Dispatcher.CheckAccess())
            {
                ApplySubtitleEditorStreaming();
            }
            else
            {
                Dispatcher.InvokeAsync(ApplySubtitleEditorStreaming);
            }

            // The captured session is used instead of the field, so a session replaced in between
            // still receives only its own streaming text.
            void ApplySubtitleEditorStreaming()
            {
                ObserveSubtitleRecognizing(session!, status, userCode, streamId, text, language, userName, spokenAt,
                    isLocal, fromLocalRecognition, CancellationToken.None);
            }
        }

        private void RefreshSubtitleScript()
        {
            var session = subtitleEditorSession;
            if (IsSubtitleEditorCurrent(session))
            {
                // The script is reloaded from the matcher's exported state; with no matcher, null
                // is passed.
                session!.LoadScript(matcher?.ExportState());
            }
        }

        void RefreshSubtitleEditorMixerInputs()
        {
            var session = subtitleEditorSession;
            if (!IsSubtitleEditorCurrent(session))
            {
                return;
            }

            // Every channel of the mixer, ordered by its slot.
            session!.UpdateScriptMixerInputs(MixerEnabled
                ? AppContext.Settings.RecordingSetting.Mixer?.Inputs?
                    .Select((input, index) => new SubtitleScriptMixerInput(
                        input.UiSlot ?? index,
                        input.SpeakerName))
                    .OrderBy(input => input.Slot)
                    .ToArray()
                ?? Array.Empty<SubtitleScriptMixerInput>()
                : null);
        }

        /// <summary>
        /// Each script save below returns false without writing when the editor session is stale,
        /// standard mode is off or there is no matcher. Otherwise it passes the editor's expected
        /// line list, the index and the value to the matcher with the alternative-text speech path
        /// and returns the matcher's result.
        /// </summary>
        bool SaveSubtitleScriptLineColor(
            IReadOnlyList<string> expectedLines,
            int index,
            string color)
        {
            if (!IsSubtitleEditorCurrent(subtitleEditorSession) || !UsesStandardModeFeatures || matcher is null)
            {
                return false;
            }
            return matcher.TrySaveLineColor(expectedLines, index, color,
                AppConfig.AltTextSpeechPath);
        }

        /// <summary>
        /// Follows the same guards as the colour save, storing the speaker name for the line at the
        /// given index.
        /// </summary>
        bool SaveSubtitleScriptLineSpeaker(
            IReadOnlyList<string> expectedLines,
            int index,
            string speaker)
        {
            if (!IsSubtitleEditorCurrent(subtitleEditorSession) || !UsesStandardModeFeatures || matcher is null)
            {
                return false;
            }
            return matcher.TrySaveLineSpeaker(expectedLines, index, speaker,
                AppConfig.AltTextSpeechPath);
        }

        /// <summary>
        /// Follows the same guards, storing a translation text for the line at the given index.
        /// </summary>
        bool SaveSubtitleScriptLineTranslation(
            IReadOnlyList<string> expectedLines,
            int index,
            string translation)
        {
            if (!IsSubtitleEditorCurrent(subtitleEditorSession) || !UsesStandardModeFeatures || matcher is null)
            {
                return false;
            }
            return matcher.TrySaveLineTranslation(expectedLines, index, translation,
                AppConfig.AltTextSpeechPath);
        }

        /// <summary>
        /// Applies to the whole script rather than one line; the &amp;&amp; chain stops before the
        /// matcher call when any guard fails.
        /// </summary>
        bool SaveSubtitleScriptIncludeTranslation(bool enabled)
        {
            return IsSubtitleEditorCurrent(subtitleEditorSession)
                && UsesStandardModeFeatures
                && matcher is not null
                && matcher.TrySaveIncludeTranslation(enabled, AppConfig.AltTextSpeechPath);
        }

        /// <summary>
        /// Icon and mode are saved together in one matcher call for the given line.
        /// </summary>
        bool SaveSubtitleScriptLineSpeakerAppearance(
            IReadOnlyList<string> expectedLines,
            int index,
            string icon,
            string mode)
        {
            return IsSubtitleEditorCurrent(subtitleEditorSession)
                && UsesStandardModeFeatures
                && matcher is not null
                && matcher.TrySaveLineSpeakerAppearance(expectedLines, index, icon, mode,
                    AppConfig.AltTextSpeechPath);
        }

        /// <summary>
        /// Saves the avatar id for the given line under the same guards as the other line saves.
        /// </summary>
        bool SaveSubtitleScriptLineAvatar(
            IReadOnlyList<string> expectedLines,
            int index,
            string id)
        {
            return IsSubtitleEditorCurrent(subtitleEditorSession)
                && UsesStandardModeFeatures
                && matcher is not null
                && matcher.TrySaveLineAvatar(expectedLines, index, id,
                    AppConfig.AltTextSpeechPath);
        }

        bool IsSubtitleConfirmationRequired => IsSubtitleEditorCurrent(subtitleEditorSession)
            && subtitleEditorSession!.RequireConfirmation;

        /// <summary>
        /// True only for an in-progress ordinary remark from the given user; an empty user code
        /// never matches, even against a message with an empty code.
        /// </summary>
        static bool IsLocalSubtitleInterim(DisplayMessage message, string userCode) =>
            message.Status == MessageStatusEnum.Recording
            && message.RemarkType == RemarkTypeEnum.NonRemark
            && !string.IsNullOrEmpty(userCode)
            && message.UserCode == userCode;

        void SubtitleEditorPublicationModeChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only PublicationMode changes from a SubtitleEditorSession are handled; every other
            // property change returns at once.
            if (e.PropertyName != nameof(SubtitleEditorSession.PublicationMode)
                || sender is not SubtitleEditorSession session)
            {
                return;
            }
            if (Dispatcher.CheckAccess())
            {
                ApplySubtitleEditorPublicationMode();
            }
            else
            {
                Dispatcher.InvokeAsync(ApplySubtitleEditorPublicationMode);
            }
            return;

            // A mode change refreshes only the latest summary's visibility; when the session has
            // no summary uid nothing is applied.
            void ApplySubtitleEditorPublicationMode()
            {
                var lastSummaryUid = session.TryGetLastSummaryUid();
                if (lastSummaryUid is not null)
                {
                    ApplySubtitleEditorVisibility(lastSummaryUid, session.IsVisible(lastSummaryUid));
                }
            }
        }

        /// <summary>
        /// Shows or hides the rows of the summary with this uid, found through the remark id the
        /// session recorded for it, in the main store and in each open secondary panel. A summary
        /// not yet on the board changes nothing.
        /// </summary>
        void ApplySubtitleEditorVisibility(string uid, bool visible)
        {
            var session = subtitleEditorSession;
            if (!IsSubtitleEditorCurrent(session)
                || session!.History.FirstOrDefault(summary => summary.Uid == uid)?.RemarkId is not int remarkId)
            {
                return;
            }

            ApplyVisibility(meetingMessageStore.Messages);
            foreach (var panel in mainWindow?.GetSecondaryPanelsSnapshot() ?? [])
            {
                if (panel is { IsClosed: false, SubMessages: not null })
                {
                    ApplyVisibility(panel.SubMessages);
                }
            }

            void ApplyVisibility(IEnumerable<DisplayMessage> messages)
            {
                foreach (var message in messages.Where(message => message.RemarkID == remarkId).ToArray())
                {
                    message.IsHiddenBySubtitleEditor = !visible;
                    message.NotifyAllPropertiesChanged();
                }
            }
        }

        /// <summary>
        /// True only when the session is current and owns the uid, so summaries of a replaced
        /// session are not recognised.
        /// </summary>
        bool IsSubtitleEditorSummary(string uid)
        {
            var session = subtitleEditorSession;
            return IsSubtitleEditorCurrent(session) && session!.OwnsSummary(uid);
        }

        void SubtitleEditorMessagesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Removals, moves and resets carry no new items and are ignored; the editor only ever
            // observes added messages.
            if (e.NewItems is null)
            {
                return;
            }

            foreach (DisplayMessage message in e.NewItems)
            {
                ObserveSubtitleEditorMessage(message);
            }
        }

        /// <summary>
        /// For accounts that are not signed in, the WebSocket remark order is used when present,
        /// falling back to the recognition result id; signed-in accounts always use the recognition
        /// result id.
        /// </summary>
        static string GetSubtitleEditorStreamId(DisplayMessage message)
        {
            return !IsSignedInAccount(message.UserCode)
                ? message.WebSocketRemarkOrder?.Value ?? message.RecognitionResultId
                : message.RecognitionResultId;
        }

        /// <summary>
        /// Sends the message on with no correlation value; the uid is optional and defaults to
        /// null.
        /// </summary>
        void ObserveSubtitleEditorMessage(DisplayMessage message, string? uid = null) =>
            ObserveSubtitleEditorMessageWithCorrelation(message, uid, null);
    }
}
