/*
 * Handles the caption panel's microphone start and stop buttons, the floating sound-event bubbles,
 * and reading translated captions aloud. Starting checks the mode, network, token, device
 * selection, mixer and usage limit. Only then does it start the usage timer and either the mixer
 * or the RENLANOR stream; StopMic undoes the timers, streams and visuals. Translated messages go into
 * a queue. ProcessNextTranslationSpeechAsync pauses recognition and speaks one request, and
 * FinishTranslationSpeechAsync either moves on to the next request or clears the queue and resumes
 * recognition. The shared speech state (currentTranslationSpeechRequest,
 * isTranslationSpeechActive, translationSpeechResumeRequired) is changed after the methods move
 * onto the window's dispatcher.
 */
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ZalreLia.Audio;
using ZalreLia.Audio.Recognition;
using ZalreLia.Contanst;
using ZalreLia.Controls;
using ZalreLia.Enumes;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Networking;
using ZalreLia.Services.Speech;
using ZalreLia.UI.MessageEditing;
using ZalreLia.UI.Settings;
using ZalreLia.UI.Shared;
using NA = NAudio.Wave;

namespace ZalreLia;

/// <summary>
/// PanelStream.xaml の相互作用ロジック
/// </summary>
public partial class PanelStream : CWindowBase, ISubtitleEditorBackend, ISubtitleLiveSummaryBackend, ISubtitleScriptRegistrationBackend, IDisposable, ITranscriptionBoardLifecycle, ITranscriptionBoardSettingsTarget, ITranscriptionBoardDialogHost, ITranscriptionBoardMeetingDialogHost, ITranscriptionBoardDictionaryTarget, ITranscriptionBoardAlternativeTextTarget, ITranscriptionBoardMessageEditingTarget
{
    /// <summary>
    /// Distance kept between a sound-event bubble and the sides of the board.
    /// </summary>
    private const double AudioEventHorizontalMargin = 12;

    /// <summary>
    /// Local voices for typed remarks (synth) and for translations read aloud (translationSynth),
    /// and the state of the translation request now being spoken.
    /// </summary>
    private SpeechSynthesizer synth;
    private Prompt localSpeechPrompt;
    private SpeechSynthesizer translationSynth;
    private TranslationSpeechRequest currentTranslationSpeechRequest;
    private bool isTranslationSpeechActive;
    private bool translationSpeechStoppedByUser;
    /// <summary>
    /// Set when speaking paused recognition, so recognition is resumed once the speech ends.
    /// </summary>
    private bool translationSpeechPausedRecognition;
    private bool translationSpeechResumeRequired;

    //停止ボタン
    private void ClickStopTTS(object sender, RoutedEventArgs e)
    {
        // Only clears enableSpeak; no synthesizer is cancelled here.
        enableSpeak = false;
    }

    //開始ボタン
    private async void ClickStartMic(object sender, RoutedEventArgs e)
    {
        // While suppressMicButtonEvent is set, a check-state change runs none of the start logic.
        if (this.suppressMicButtonEvent) return;
        // Outside standard mode the toggle is reverted at once, so the button never stays checked.
        if (!UsesStandardModeFeatures)
        {
            MicButton.IsChecked = false;
            return;
        }
        // The recognizer instances must exist before speechToTextByRENLANOR is used further down.
        this.EnsureSpeechRecognitionInstances();

        // GetIsNetworkAvailable reports only whether some network interface is up, not whether the
        // speech service can be reached.
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
            return;
        }
        this.CheckToken();
        // With the mixer off, at least one of microphone or system output must be enabled.
        // Otherwise an alert asks for a device and the toggle is reverted on the UI thread.
        if (!MixerEnabled && !AppContext.Settings.RecordingSetting.IsMicEnable && !AppContext.Settings.RecordingSetting.IsSystemOutEnable)
        {
            CPanelAlertMsg message = new CPanelAlertMsg(this, true);
            message.txtMessage.Text = Properties.Resources.SelectDeviceMessage;
            message.Show();
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.MicButton.IsChecked = false;
            });
            return;
        }
        if (MixerEnabled)
        {
            try
            {
                // ValidateMixerStart rejects a start by throwing; its message is shown to the user
                // and the toggle is reverted.
                this.ValidateMixerStart();
            }
            catch (Exception ex)
            {
                MicButton.IsChecked = false;
                ShowMixerError(ex.Message);
                return;
            }
        }

        // A non-empty return means the usage limit is already reached, and that text is what the
        // popup shows. An empty string lets recognition go ahead.
        string recognitionStartMessage = RecognitionUsageTime.MeasurementTotalRecognitionStart();
        if (recognitionStartMessage != "")
        {
            //利用時間を超えている
            Application.Current.Dispatcher.Invoke(() =>
            {
                MicButton.IsChecked = false;
                PopupHelper.ShowMessage(recognitionStartMessage);
            });
            return;
        }

        //無料版用
        RecognitionUsageTime.MonitorRecognitionTimeStart();
        // Battery-save mode ticks every 10 s instead of every 1 s, so a one-hour session raises
        // DisplayTimeEvent 360 times rather than 3600. StopRecogTimer removes this handler again,
        // so starts and stops must come in pairs.
        timerUsingRecognition.Interval = AppContext.Settings.RecordingSetting.IsBatterySaveMode ? 10000 : 1000;
        timerUsingRecognition.Tick += DisplayTimeEvent;
        timerUsingRecognition.Start();
        Application.Current.Dispatcher.Invoke(() =>
        {
            this.ApplyActiveMicButtonAppearance();
            MicButton.ToolTip = Properties.Resources.DisableSpeechRecognition;
        });

        // The mixer path hands everything to StartMixerAsync; the rest of this block is the
        // single-stream RENLANOR path.
        if (MixerEnabled)
        {
            await StartMixerAsync();
        }
        else
        {
            // A stream still running is turned off first, so the new session starts from a stopped
            // stream.
            if (speechToTextByRENLANOR.isStreaming)
            {
                speechToTextByRENLANOR.TurnOff();
            }
            speechToTextByRENLANOR.isMicOff = false;
            // When SpeechStart returns false, the button is unchecked only if it is still checked.
            if (!speechToTextByRENLANOR.SpeechStart())
            {
                if (MicButton.IsChecked == true)
                {
                    MicButton.IsChecked = false;
                }
                return;
            }
            // Starting a session forgets earlier speakers, then lets the audio-event session
            // follow the new toggle state.
            this.speakers.Clear();
            this.RefreshAudioEventRecognitionState();

            this.SendDebugInfo();
            this.recordSent = true;
            // StopMic sets this back to 2.
            mainWindow.appState = AppState.Talking;
        }
        
    }

    //終了ボタン
    private void ClickStopMic(object sender, RoutedEventArgs e)
    {
        // Same suppression guard as ClickStartMic.
        if (this.suppressMicButtonEvent) return;
        this.StopMic();
    }

    /// <summary>
    /// The null check lets this run even when usage tracking was never created. Removing the Tick
    /// handler stops the next start from attaching a second one.
    /// </summary>
    private void StopRecogTimer()
    {
        if(RecognitionUsageTime != null)
        {
            RecognitionUsageTime.MonitorRecognitionTimeStop();
            RecognitionUsageTime.MeasurementToalRecognitionStop();
        }
        timerUsingRecognition.Stop();
        timerUsingRecognition.Tick -= DisplayTimeEvent;
    }
    /// <summary>
    /// Stops the mixer (with true) and the RENLANOR stream; speechToTextByRENLANOR may be null.
    /// </summary>
    public void StopSpeechToText()
    {
        StopMixer(true);
        speechToTextByRENLANOR?.TurnOff();
    }
    /// <summary>
    /// Steps run in order: the audio-event session, the usage timers, the streams, then the
    /// UI-thread visuals. An exception is logged and skips every step after the one that threw.
    /// </summary>
    private void StopMic()
    {
        if (!UsesStandardModeFeatures) return;

        try
        {
            AudioEventRecognitionService.Instance.StopSession();
            this.StopRecogTimer();
            this.StopSpeechToText();
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.ResetMicIndicatorVisual();
                MicButton.Background = new SolidColorBrush(Color.FromRgb(112, 112, 112));
                MicButton.ToolTip = Properties.Resources.EnableSpeechRecognition;
                // Typed input is re-enabled and focused once recognition is off.
                TextFromVoice.IsEnabled = true;
                TextFromVoice.Focus();
            });
            this.SendDebugInfo();
            mainWindow.appState = StateType.Recordable;
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }
    /// <summary>
    /// Callable from any thread; it re-invokes itself synchronously on the window dispatcher. A
    /// scale of 0.4 with a grey fill and no stroke is the idle look.
    /// </summary>
    public void ResetMicIndicatorVisual()
    {
        Dispatcher dispatcher = this.Dispatcher;
        if (!dispatcher.CheckAccess())
        {
            dispatcher.Invoke(this.ResetMicIndicatorVisual);
            return;
        }
        MicTransform.ScaleX = 0.4;
        MicTransform.ScaleY = 0.4;
        MicVolumeEllipse.Fill = new SolidColorBrush(Color.FromRgb(112, 112, 112));
        MicVolumeEllipse.Stroke = null;
        MicVolumeEllipse.StrokeThickness = 0d;
        this.renlaNorMicIndicatorPresenter?.Reset();
    }
    /// <summary>
    /// The sound-event session runs only while the mic is checked and battery-save is off; every
    /// other state stops it. That lets this be called after any toggle or setting change.
    /// </summary>
    public void RefreshAudioEventRecognitionState()
    {
        if (!UsesStandardModeFeatures) return;
        if (MicButton?.IsChecked == true &&
            !AppContext.Settings.RecordingSetting.IsBatterySaveMode)
        {
            AudioEventRecognitionService.Instance.StartSession();
        }
        else
        {
            AudioEventRecognitionService.Instance.StopSession();
        }
    }
    private void AudioEventRecognitionService_AudioEventDetected(
        object sender,
        AudioEventDetection detection)
    {
        // Null detections, non-primary panels and detections the service no longer treats as
        // current are dropped before any thread hop.
        if (detection == null || !IsPrimaryPanel || !AudioEventRecognitionService.Instance.IsCurrentDetection(detection))
        {
            return;
        }

        // Re-posts itself asynchronously to the UI thread, where the checks above run again.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => AudioEventRecognitionService_AudioEventDetected(sender, detection));
            return;
        }

        ShowFloatingAudioEvent(detection);
    }
    private void ShowFloatingAudioEvent(AudioEventDetection detection)
    {
        if (AudioEventOverlayCanvas == null)
        {
            return;
        }

        // A detection arriving within AudioEventMinimumDisplayInterval of the last shown one is
        // dropped, not queued. The timestamp moves only when a bubble is actually shown.
        DateTime now = DateTime.UtcNow;
        if (now - lastAudioEventDisplayedAtUtc < AudioEventMinimumDisplayInterval)
        {
            return;
        }
        lastAudioEventDisplayedAtUtc = now;

        // At most three bubbles are on screen, and the oldest (index 0) goes first. With three
        // showing, the first is removed before the fourth is added.
        while (activeAudioEvents.Count >= 3)
        {
            RemoveFloatingAudioEvent(activeAudioEvents[0]);
        }

        // A GIF is used when a mapped file exists. Otherwise the icon is the emoji from
        // AudioEventEmojiMap, or "!" when the key is unmapped.
        string gifPath = GetAudioEventGifPath(detection);
        UIElement content;
        AnimatedGifPlayer gifPlayer = null;
        if (!string.IsNullOrWhiteSpace(gifPath))
        {
            Image image = new Image
            {
                Width = 54d,
                Height = 54d,
                Stretch = Stretch.Uniform
            };
            gifPlayer = AnimatedGifPlayer.TryCreate(image, gifPath);
            content = image;
        }
        else
        {
            // A null EventKey is looked up as the empty-string key.
            if (!AudioEventEmojiMap.TryGetValue(detection.EventKey ?? string.Empty, out string emoji))
            {
                emoji = "!";
            }
            content = new TextBlock
            {
                Text = emoji,
                FontSize = 34d,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
        }

        // A 64x64 bubble whose corner radius is half its width, so it draws as a circle on a
        // semi-transparent dark fill.
        Border bubble = new Border
        {
            Width = 64d,
            Height = 64d,
            CornerRadius = new CornerRadius(32d),
            Background = new SolidColorBrush(Color.FromArgb(176, 27, 27, 27)),
            Child = content
        };

        AudioEventOverlayCanvas.Children.Add(bubble);
        // The left position is random within the canvas margins; the top is fixed at 20.
        Canvas.SetLeft(bubble, GetRandomAudioEventLeft(bubble.Width));
        Canvas.SetTop(bubble, 20d);

        // Each bubble owns its timer. After AudioEventDisplayDuration it fades over
        // AudioEventFadeDuration, then removes itself.
        DispatcherTimer hideTimer = new DispatcherTimer
        {
            Interval = AudioEventDisplayDuration
        };
        ActiveAudioEvent activeEvent = new ActiveAudioEvent(bubble, gifPlayer, hideTimer);
        activeAudioEvents.Add(activeEvent);

        // The handler is declared as null first so the lambda can unsubscribe itself by reference.
        EventHandler hideTimerTick = null;
        hideTimerTick = (_, __) =>
        {
            hideTimer.Stop();
            hideTimer.Tick -= hideTimerTick;

            DoubleAnimation fadeOut = new DoubleAnimation(
                1d,
                0d,
                AudioEventFadeDuration);
            // If the bubble was already evicted as the oldest, the canvas and list removals find
            // nothing to remove.
            fadeOut.Completed += (_, __) => RemoveFloatingAudioEvent(activeEvent);
            bubble.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        };
        hideTimer.Tick += hideTimerTick;

        hideTimer.Start();
    }
    /// <summary>
    /// Picks a uniform left edge between the margin and the canvas width minus bubble and margin.
    /// With a 400-wide canvas, a 64-wide bubble and a margin of 16, the range is 16 to 320.
    /// </summary>
    private double GetRandomAudioEventLeft(double bubbleWidth)
    {
        double minLeft = AudioEventHorizontalMargin;
        double maxLeft = AudioEventOverlayCanvas.ActualWidth - bubbleWidth - AudioEventHorizontalMargin;
        // On a canvas too narrow for the margins (for example ActualWidth 0 before layout), the
        // bubble is centred instead, clamped at 0.
        if (maxLeft <= minLeft)
        {
            return Math.Max(
                0d,
                (AudioEventOverlayCanvas.ActualWidth - bubbleWidth) / 2d);
        }

        return minLeft + (_audioEventRandom.NextDouble() * (maxLeft - minLeft));
    }

    /// <summary>
    /// Used both for eviction and at the end of the fade. Passing null to BeginAnimation removes
    /// the opacity animation before the bubble leaves the canvas and the list.
    /// </summary>
    private void RemoveFloatingAudioEvent(ActiveAudioEvent activeEvent)
    {
        if (activeEvent == null)
        {
            return;
        }
        activeEvent.HideTimer.Stop();
        activeEvent.GifPlayer?.Dispose();
        activeEvent.Bubble.BeginAnimation(UIElement.OpacityProperty, null);
        AudioEventOverlayCanvas?.Children.Remove(activeEvent.Bubble);
        activeAudioEvents.Remove(activeEvent);
    }

    /// <summary>
    /// Returns an empty string when the key is unmapped or the file is missing under the app's
    /// Audio/Recognition/Models/gif folder, so the caller falls back to an emoji.
    /// </summary>
    private static string GetAudioEventGifPath(AudioEventDetection detection)
    {
        if (detection == null ||
            !AudioEventGifMap.TryGetValue(detection.EventKey ?? string.Empty, out string fileName))
        {
            return string.Empty;
        }

        string path = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory,
            "Audio",
            "Recognition",
            "Models",
            "gif",
            fileName);
        return File.Exists(path) ? path : string.Empty;
    }
    //音声変換
    /// <summary>
    /// 指定されたテキストを音声合成エンジンで発音します。
    /// </summary>
    /// <param name="text">The text to speak</param>
    /// <param name="speed">The speaking speed</param>
    /// <returns>Task</returns>
    private Task SynthSpeaking(string text, string speed)
    {
        // Blank text does nothing. The synthesizer is created lazily and reused, and speech
        // already playing is cancelled so the new text replaces it. SpeakAsync returns at once, so
        // the returned task is already complete and does not wait for the speech.
        if (!string.IsNullOrWhiteSpace(text))
        {
            try
            {
                if (synth == null)
                {
                    synth = new SpeechSynthesizer();
                }
                SetVoice(synth, voice);
                SetRate(synth, speed);
                synth.SpeakAsyncCancelAll();
                // isSpeak holds recognition back until this prompt has been spoken.
                synth.SpeakCompleted -= Synth_SpeakCompleted;
                synth.SpeakCompleted += Synth_SpeakCompleted;
                localSpeechPrompt = synth.SpeakAsync(text);
                isSpeak = true;
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        return Task.CompletedTask;
    }

    private void Synth_SpeakCompleted(object sender, SpeakCompletedEventArgs e)
    {
        if (ReferenceEquals(e.Prompt, localSpeechPrompt))
            isSpeak = false;
    }

    /// <summary>
    /// Selects a voice only when an installed voice has exactly that name; otherwise the current
    /// voice is kept.
    /// </summary>
    private static void SetVoice(SpeechSynthesizer synthesizer, string voiceName)
    {
        if (synthesizer == null || string.IsNullOrWhiteSpace(voiceName))
        {
            return;
        }

        bool voiceExists = synthesizer
            .GetInstalledVoices()
            .Any(item => item.VoiceInfo.Name == voiceName);

        if (voiceExists)
        {
            synthesizer.SelectVoice(voiceName);
        }
    }

    /// <summary>
    /// Case-insensitive: "slow" gives -2, "fast" gives 2, anything else (null included) gives the
    /// default 0.
    /// </summary>
    private static void SetRate(SpeechSynthesizer synthesizer, string speed)
    {
        if (synthesizer == null)
        {
            return;
        }

        synthesizer.Rate = string.Equals(speed, "slow", StringComparison.OrdinalIgnoreCase)
            ? -2
            : string.Equals(speed, "fast", StringComparison.OrdinalIgnoreCase)
                ? 2
                : 0;
    }
    /// <summary>
    /// The result chooses between the Azure branch and the SpeechSynthesizer branch in
    /// ProcessNextTranslationSpeechAsync.
    /// </summary>
    private static bool UseAzureTranslationSpeechProvider()
    {
        return true;
    }
    public void HandleTranslationSpeechAvailabilityChanged()
    {
        // Speech stays on only outside mixer mode with both translation and speaking translated
        // text enabled. Any other combination stops it through the logging wrapper, without
        // waiting.
        if (!ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Mixer)
            && AppContext.Settings.RecordingSetting.IsTranslationEnable
            && AppContext.Settings.RecordingSetting.IsSpeakTranslatedText)
        {
            return;
        }

        _ = RunTranslationSpeechTaskSafelyAsync(
            StopTranslationSpeechOnCloseAsync,
            "translation-disabled");
    }
    
    /// <summary>
    /// Each message is spoken at most once. IsTranslationSpeechHandled is set before enqueueing, so
    /// later updates to the same message are not queued again.
    /// </summary>
    private void TryQueueTranslationSpeech(DisplayMessage message)
    {
        if (ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Mixer)
            || !AppContext.Settings.RecordingSetting.IsTranslationEnable)
        {
            return;
        }

        if (message == null ||
            message.IsTranslationSpeechHandled ||
            !AppContext.Settings.RecordingSetting.IsSpeakTranslatedText ||
            string.IsNullOrWhiteSpace(message.TranslateContent))
        {
            return;
        }

        message.IsTranslationSpeechHandled = true;
        _translationSpeechQueue.Enqueue(new TranslationSpeechRequest
        {
            RemarkId = message.RemarkID,
            Text = message.TranslateContent,
            Language = ResolveTranslationSpeechLanguage(message),
            Message = message
        });

        // If a request is already speaking, the processor returns at once and the queue continues
        // when that request finishes.
        _ = RunTranslationSpeechTaskSafelyAsync(
            ProcessNextTranslationSpeechAsync,
            "process-next");
    }

    /// <summary>
    /// An empty translation falls back to the configured TranslationLang; otherwise the message's
    /// own RawTranslateLanguage is used.
    /// </summary>
    private LangEnumes ResolveTranslationSpeechLanguage(DisplayMessage message)
    {
        if (message == null || string.IsNullOrWhiteSpace(message.TranslateContent))
        {
            return (LangEnumes)AppContext.Settings.RecordingSetting.TranslationLang;
        }

        return message.RawTranslateLanguage;
    }

    private async Task ProcessNextTranslationSpeechAsync()
    {
        // Moves onto the UI thread so the queue and the flags are changed from one thread. The
        // guard below lets only one request speak at a time.
        if (!Dispatcher.CheckAccess())
        {
            await Dispatcher.InvokeAsync(ProcessNextTranslationSpeechAsync).Task.Unwrap();
            return;
        }

        if (mIsDisposed || isMeetingClosing || isTranslationSpeechActive || _translationSpeechQueue.Count == 0)
        {
            return;
        }

        // A new batch begins when nothing is current and no resume is pending. Only then is it
        // recorded whether recognition was running, so recognition is resumed once at the end only
        // if it was on when the batch started.
        bool startedNewBatch = this.currentTranslationSpeechRequest == null && !this.translationSpeechResumeRequired;
        currentTranslationSpeechRequest = _translationSpeechQueue.Dequeue();
        isTranslationSpeechActive = true;
        translationSpeechStoppedByUser = false;
        if (startedNewBatch)
        {
            this.translationSpeechResumeRequired = this.IsRecognitionActive();
        }
        TranslationSpeechRequest request = this.currentTranslationSpeechRequest;

        // Pausing awaits about 120 ms, and meanwhile the current request may be cleared or
        // replaced, so it is checked again by reference.
        await PauseRecognitionForTranslationSpeechAsync();
        if (!ReferenceEquals(this.currentTranslationSpeechRequest, request) || mIsDisposed || isMeetingClosing)
        {
            return;
        }

        try
        {
            if (UseAzureTranslationSpeechProvider())
            {
                // The previous token source is cancelled and replaced. The Azure speech then runs
                // without being awaited and reports back through
                // FinishTranslationSpeechFromCallbackAsync.
                this.translationSpeechCancellationTokenSource?.Cancel();
                this.translationSpeechCancellationTokenSource?.Dispose();
                this.translationSpeechCancellationTokenSource = new CancellationTokenSource();
                _ = RunTranslationSpeechTaskSafelyAsync(
                    () => SpeakTranslationWithAzureAsync(request, this.translationSpeechCancellationTokenSource.Token),
                    "azure-speak");
                return;
            }
            // The synthesizer is created once with its handlers attached and reused after that.
            if (translationSynth == null)
            {
                translationSynth = new SpeechSynthesizer();
                translationSynth.SpeakCompleted += TranslationSynth_SpeakCompleted;
                translationSynth.SpeakProgress += TranslationSynth_SpeakProgress;
            }
            ApplyAutoVoiceForTranslationLanguage(translationSynth, currentTranslationSpeechRequest.Language);
            SetRate(translationSynth, voiceSpeed);
            translationSynth.SpeakAsyncCancelAll();
            // The Prompt is stored on the request so SpeakCompleted can tell this request's
            // completion from an earlier cancelled one.
            request.Prompt = new Prompt(request.Text ?? string.Empty);
            translationSynth.SpeakAsync(request.Prompt);
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            // A failure finishes as if stopped by the user: the queue is cleared and recognition
            // may resume.
            await FinishTranslationSpeechAsync(true);
        }
    }
    /// <summary>
    /// Every outcome goes through FinishTranslationSpeechFromCallbackAsync. A normal end counts as
    /// stopped if the user stopped it or the token was cancelled; cancellation and errors always
    /// count as stopped. The highlight callback gets start, length and duration for each spoken
    /// part.
    /// </summary>
    private async Task SpeakTranslationWithAzureAsync(
        TranslationSpeechRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            await GetAzureTextToSpeechService().SpeakTextAsync(
                request?.Text ?? string.Empty,
                request?.Language ?? LangEnumes.jp,
                cancellationToken,
                (start, length, duration) => QueueTranslationSpeechHighlight(request, start, length, duration));
            await FinishTranslationSpeechFromCallbackAsync(
                this.translationSpeechStoppedByUser || cancellationToken.IsCancellationRequested,
                request);
        }
        catch (OperationCanceledException)
        {
            await FinishTranslationSpeechFromCallbackAsync(true, request);
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            await FinishTranslationSpeechFromCallbackAsync(true, request);
        }
        finally
        {
            // Disposes the token source only if it is still this call's own, leaving a newer
            // request's source alone.
            if (this.translationSpeechCancellationTokenSource != null
                && this.translationSpeechCancellationTokenSource.Token == cancellationToken)
            {
                this.translationSpeechCancellationTokenSource.Dispose();
                this.translationSpeechCancellationTokenSource = null;
            }
        }
    }
    /// <summary>
    /// Records whether recognition was running. If the button is checked, unchecking it is the stop
    /// path; otherwise StopMic is called directly. Either way it waits 120 ms before speech starts.
    /// </summary>
    private async Task PauseRecognitionForTranslationSpeechAsync()
    {
        if (!Dispatcher.CheckAccess())
        {
            await Dispatcher.InvokeAsync(PauseRecognitionForTranslationSpeechAsync).Task.Unwrap();
            return;
        }

        this.translationSpeechPausedRecognition = this.IsRecognitionActive();
        if (!this.translationSpeechPausedRecognition)
        {
            return;
        }

        if (MicButton.IsChecked == true)
        {
            MicButton.IsChecked = false;
            await Task.Delay(120);
            return;
        }

        this.StopMic();
        await Task.Delay(120);
    }

    /// <summary>
    /// Counts as active when the RENLANOR stream's mic is on or the button is checked.
    /// </summary>
    private bool IsRecognitionActive()
    {
        return (this.speechToTextByRENLANOR != null && !this.speechToTextByRENLANOR.isMicOff) ||
               MicButton.IsChecked == true;
    }

    /// <summary>
    /// Wraps tasks that are not awaited so their exceptions are logged rather than left unobserved.
    /// </summary>
    private static async Task RunTranslationSpeechTaskSafelyAsync(Func<Task> action, string source)
    {
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    /// <summary>
    /// Matching by Prompt reference keeps a completion from SpeakAsyncCancelAll on an older prompt
    /// from finishing the new request.
    /// </summary>
    private void TranslationSynth_SpeakCompleted(object sender, SpeakCompletedEventArgs e)
    {
        TranslationSpeechRequest request = this.currentTranslationSpeechRequest;
        if (request == null || !ReferenceEquals(request.Prompt, e.Prompt))
        {
            return;
        }
        FinishTranslationSpeechFromCallbackAsync(translationSpeechStoppedByUser || e.Cancelled, request);
    }

    /// <summary>
    /// May be called from synthesizer or Azure threads. It does nothing once the application
    /// dispatcher is shutting down, and ignores callbacks for a request that is no longer current.
    /// </summary>
    private async Task FinishTranslationSpeechFromCallbackAsync(
        bool stoppedByUser,
        TranslationSpeechRequest request)
    {
        try
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted)
            {
                return;
            }

            if (dispatcher.CheckAccess())
            {
                if (ReferenceEquals(this.currentTranslationSpeechRequest, request))
                {
                    await FinishTranslationSpeechAsync(stoppedByUser);
                }
                return;
            }

            await dispatcher.InvokeAsync(async () =>
            {
                if (ReferenceEquals(this.currentTranslationSpeechRequest, request))
                {
                    await FinishTranslationSpeechAsync(stoppedByUser);
                }
            }).Task.Unwrap();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }
    /// <summary>
    /// Remembers the last spoken text per RemarkId, then clears the active state. If not stopped
    /// and more requests wait, the next one speaks without resuming recognition. Otherwise the rest
    /// is dropped: with three queued and the first stopped, the other two are discarded.
    /// </summary>
    private async Task FinishTranslationSpeechAsync(bool stoppedByUser)
    {
        if (!Dispatcher.CheckAccess())
        {
            await Dispatcher.InvokeAsync(() => FinishTranslationSpeechAsync(stoppedByUser)).Task.Unwrap();
            return;
        }

        if (currentTranslationSpeechRequest != null &&
            !string.IsNullOrWhiteSpace(currentTranslationSpeechRequest.Text))
        {
            _lastSpokenTranslationByRemarkId[currentTranslationSpeechRequest.RemarkId] =
                currentTranslationSpeechRequest.Text;
        }

        isTranslationSpeechActive = false;
        this.ClearTranslationSpeechHighlight();
        currentTranslationSpeechRequest = null;

        if (!stoppedByUser && _translationSpeechQueue.Count > 0)
        {
            await ProcessNextTranslationSpeechAsync();
            return;
        }

        _translationSpeechQueue.Clear();
        await ResumeRecognitionAfterTranslationSpeechAsync();
    }

    /// <summary>
    /// Resumes only when the batch start saw recognition running. The flags are cleared before the
    /// 220 ms wait so a second call cannot resume twice.
    /// </summary>
    private async Task ResumeRecognitionAfterTranslationSpeechAsync()
    {
        if (!Dispatcher.CheckAccess())
        {
            await Dispatcher.InvokeAsync(ResumeRecognitionAfterTranslationSpeechAsync).Task.Unwrap();
            return;
        }

        if (!translationSpeechResumeRequired)
        {
            return;
        }

        translationSpeechResumeRequired = false;
        translationSpeechPausedRecognition = false;
        string resumeMeetingId = meetingId;
        await Task.Delay(220);
        // After the wait, the resume is cancelled if the panel was disposed, the meeting is
        // closing or changed, or new speech began. Checking MicButton is the restart path.
        if (mIsDisposed || isMeetingClosing || meetingId != resumeMeetingId || isTranslationSpeechActive)
        {
            return;
        }
        if (MicButton.IsChecked != true)
        {
            MicButton.IsChecked = true;
        }
    }

    /// <summary>
    /// Chooses a random installed voice that matches the language. If none matches and the
    /// configured voice is installed, that voice is used; otherwise a random voice from all
    /// installed ones is chosen.
    /// </summary>
    private void ApplyAutoVoiceForTranslationLanguage(SpeechSynthesizer synthesizer, LangEnumes language)
    {
        if (synthesizer == null)
        {
            return;
        }

        try
        {
            List<VoiceInfo> allVoices = synthesizer
                .GetInstalledVoices()
                .Select(x => x.VoiceInfo)
                .Where(x => x != null)
                .ToList();

            if (allVoices.Count == 0)
            {
                return;
            }

            List<string> matchedNames = allVoices
                .Where(x => IsVoiceMatchForLanguage(x, language))
                .Select(x => x.Name)
                .Distinct()
                .ToList();

            if (matchedNames.Count == 0 &&
                !string.IsNullOrWhiteSpace(voice) &&
                allVoices.Any(x => x.Name == voice))
            {
                synthesizer.SelectVoice(voice);
                return;
            }

            if (matchedNames.Count == 0)
            {
                matchedNames = allVoices
                    .Select(x => x.Name)
                    .Distinct()
                    .ToList();
            }

            if (matchedNames.Count == 0)
            {
                return;
            }

            int index;
            // The lock guards the shared Random, which is not thread-safe.
            lock (_translationVoiceRandomLock)
            {
                index = _translationVoiceRandom.Next(matchedNames.Count);
            }

            synthesizer.SelectVoice(matchedNames[index]);
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            // On any failure, falls back to the configured voice if it is installed.
            SetVoice(synthesizer, voice);
        }
    }
}
