/*
 * Mixes microphone and system audio into PCM16 mono frames on a timer. It runs voice activity
 * detection on each frame and queues speech or keep-alive audio onto a gRPC streaming call to the
 * recognition service. MixAndSendLoopAsync drives ProcessMixedAudioFrame, which hands each frame
 * to MixedAudioFrameProcessor with callbacks that end in TrySendAudioData; audio and config writes
 * share one _sendQueue, so their order on the wire is the order they were queued.
 * replaceByDictionary corrects recognized text using MeCab tokens for Japanese plus the user,
 * server and realtime dictionaries. Config and phrase hints are resent when dictionaries or
 * languages change, and GracefulStopAsync drains and tears down the stream in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Grpc.Core;
using WebRtcVadSharp;
using Obnoza;
using ZalreLia.Audio.Recognition;
using ZalreLia.Audio.Processing;
using ZalreLia.Contanst;
using ZalreLia.Enumes;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services.Authentication;
using ZalreLia.Speech.Streaming;
using ZalreLia.Speech.Text;
using ZalreLia.Network.Diagnostics;

namespace ZalreLia.Speech.RenlaNorRecognition
{
    internal partial class SpeechToTextRENLANOR
    {
        /// <summary>
        /// Optional callbacks supplied by the owner; every one may be null, and in the code shown a
        /// missing IsSpeechOutputActiveHandler or IsEditPlayingHandler counts as false, so audio is
        /// not gated when they are unset.
        /// </summary>
        public Func<bool>? AudioUploadAllowedHandler { get; set; }
        public Func<string?, long, string?, string?, string, List<string>?, string?, bool>? FinalTextAcceptedHandler { get; set; }
        public Action<ZalreLia.Models.S3UploadAudioData, string>? UploadedAudioHandler { get; set; }
        public Action<string>? AudioDeviceInfoHandler { get; set; }
        public Action<string, Action?>? UserNotificationHandler { get; set; }
        public Action<RecognitionMicIndicatorState>? MicIndicatorHandler { get; set; }
        public Action<Exception, string>? ProxyAuthenticationFailureHandler { get; set; }
        public Action<string, int, string?, bool, string?>? StreamingTextHandler { get; set; }
        public Action<string, long, string?, string?, string, List<string>?, string?>? FinalTextHandler { get; set; }
        public Func<bool>? IsDictionaryDebugHandler { get; set; }
        public Func<bool>? SetRecordingTimeHandler { get; set; }
        public Func<bool>? IsEditPlayingHandler { get; set; }
        public Func<bool>? IsSpeechOutputActiveHandler { get; set; }
        public Func<string>? MeetingIdProvider { get; set; }

        /// <summary>
        /// Builds the audio-event input for one mixer step; a disabled source is passed to the
        /// mixer as null, so only enabled inputs contribute.
        /// </summary>
        private void BuildAudioEventInputChunk()
        {
            // The reference to the processed buffer is taken before it is filled below; this works
            // because the contents are written before MixIntoWeighted reads them, so the order of
            // these steps must not change.
            var micChunk = mixerLoopRunner.MicEnabled ? audioEventProcessedMicChunkBuffer : null;
            var systemChunk = mixerLoopRunner.SystemEnabled ? audioEventSystemChunkBuffer : null;
            if (micChunk is not null)
            {
                MicrophoneAudioEventPreprocessor.ProcessInto(
                    audioEventMicChunkBuffer,
                    audioEventProcessedMicChunkBuffer,
                    MIXER_PROCESS_BYTES);
            }

            Pcm16MonoMixer.MixIntoWeighted(
                micChunk,
                systemChunk,
                audioEventInputChunkBuffer,
                MIXER_PROCESS_BYTES,
                BYTES_PER_SAMPLE,
                FIXED_MIX_MIC_GAIN,
                FIXED_MIX_SYSTEM_GAIN);
        }

        /// <summary>
        /// Runs per mixed frame: feeds the shared audio-event service, runs VAD, and lets
        /// MixedAudioFrameProcessor decide between speech, keep-alive and silence handling. It then
        /// keeps the pre-roll history in step with utterance boundaries.
        /// </summary>
        private void ProcessMixedAudioFrame(byte[] buffer, byte[]? audioEventInput)
        {
            // An empty or null frame is dropped before any counter or diagnostic is touched.
            if (buffer is null || buffer.Length == 0)
            {
                return;
            }

            WriteMixedOutputDiagnostic(buffer);
            Interlocked.Increment(ref _perfMixedChunks);
            if (audioEventInput is not null && ShouldUseSharedAudioEventRecognition)
            {
                AudioEventRecognitionService.Instance.FeedPcm16(audioEventInput);
            }

            var vadStart = Stopwatch.GetTimestamp();
            var isVoice = GetVAD(buffer);
            // A VAD call of 40 ms or more is counted as slow; measured ticks are meant to be well
            // under that.
            if (ElapsedMilliseconds(vadStart) >= PERF_SLOW_VAD_MS)
            {
                Interlocked.Increment(ref _perfSlowVad);
            }

            // vadStatus is read once so the pre-roll decision and the processor see the same value
            // even if another path changes it during this frame.
            var currentVadStatus = vadStatus;
            var isGoogleEndpoint = IsGoogleRecognitionEndpoint();
            // Pre-roll is reset when silence arrives while the status is still non-zero, for
            // example vadStatus 1 and isVoice false at the end of a phrase.
            var resetPreRoll = !isVoice && currentVadStatus != (int)VAD_STATUS.VAD_OFF;
            // A separation frame is only started for voice frames; its id is captured by the send
            // callback so the later write can be tied to it, and 0 means no frame.
            long separationVoiceFrame = isVoice ? BeginSpeechSeparationFrame(isSpeechDropCount == 0) : 0;
            MixedAudioFrameProcessor.Process(
                buffer,
                isVoice,
                currentVadStatus,
                (int)VAD_STATUS.VAD_OFF,
                (int)VAD_STATUS.VAD_ON,
                dummyAudio,
                SetRemarkState,
                audio => SendSpeechAudioDataWithPreRoll(audio, separationVoiceFrame),
                SendKeepAliveAudio,
                isGoogleEndpoint,
                UpdateVolumeIndicatorIfNeeded);
            // On silence the separation utterance is closed; the frame is passed as trailing audio
            // only when no reset is pending and the endpoint is not the Google one, otherwise null
            // is passed.
            if (!isVoice)
            {
                var utteranceEnded = EndSpeechSeparationUtterance(resetPreRoll || isGoogleEndpoint ? null : buffer);
                resetPreRoll |= utteranceEnded;
            }

            // The current frame is always observed before a reset, so a reset discards this frame
            // together with the older history. Example: speech followed by a silent frame with
            // vadStatus 1 gives resetPreRoll true, EndSpeechSeparationUtterance(null), then
            // observe and reset.
            ObserveRenlaNorAudioPreRoll(buffer);
            if (resetPreRoll)
            {
                ResetRenlaNorAudioPreRoll();
            }
        }

        /// <summary>
        /// Accumulates clipping counts and the largest unclamped magnitude across a window of at
        /// least one second, starting a new window once that much time has passed since the last
        /// reset.
        /// </summary>
        private void ReportMixedAudioClipping(Pcm16MonoMixResult mixResult)
        {
            if (!ENABLE_OTHER_AUDIO_IMMEDIATE_DIAGNOSTICS)
            {
                return;
            }

            if (mixResult.ClippedSampleCount <= 0)
            {
                return;
            }

            _mixClippedSamplesSinceLastDebug += mixResult.ClippedSampleCount;
            _mixMaximumUnclampedMagnitudeSinceLastDebug = Math.Max(
                _mixMaximumUnclampedMagnitudeSinceLastDebug,
                mixResult.MaximumUnclampedMagnitude);
            var now = Stopwatch.GetTimestamp();
            // A zero timestamp means no window has been closed yet, so the first clipped frame
            // closes one immediately.
            if (_mixLastClipDebugTimestamp != 0 &&
                ((now - _mixLastClipDebugTimestamp) * 1000.0 / Stopwatch.Frequency) < 1000)
            {
                return;
            }

            _mixLastClipDebugTimestamp = now;
            _mixClippedSamplesSinceLastDebug = 0;
            _mixMaximumUnclampedMagnitudeSinceLastDebug = 0;
        }

        /// <summary>
        /// Counts which inputs were ready for each mixed frame and resets all mixer counters,
        /// including counterpart waits, every ten seconds. Frames with neither input ready are not
        /// counted and never close a window.
        /// </summary>
        private void ReportMixerFrameAvailability(bool micReady, bool systemReady)
        {
            if (!ENABLE_MIXER_FRAME_AVAILABILITY_IMMEDIATE_DIAGNOSTICS)
            {
                return;
            }

            if (micReady && systemReady)
            {
                Interlocked.Increment(ref _mixerBothInputFramesSinceLastDebug);
            }
            else if (micReady)
            {
                Interlocked.Increment(ref _mixerMicOnlyFramesSinceLastDebug);
            }
            else if (systemReady)
            {
                Interlocked.Increment(ref _mixerSystemOnlyFramesSinceLastDebug);
            }
            else
            {
                return;
            }

            var now = Stopwatch.GetTimestamp();
            var lastDebug = Interlocked.Read(ref _mixerFrameAvailabilityLastDebugTimestamp);
            if (lastDebug != 0 && now - lastDebug < Stopwatch.Frequency * MIXER_FRAME_AVAILABILITY_DIAGNOSTIC_INTERVAL_SECONDS)
            {
                return;
            }

            // Only the thread whose compare-exchange succeeds resets the counters; a concurrent
            // caller that saw the same old timestamp returns, so one window is not reset twice.
            if (Interlocked.CompareExchange(ref _mixerFrameAvailabilityLastDebugTimestamp, now, lastDebug) != lastDebug)
            {
                return;
            }

            Interlocked.Exchange(ref _mixerBothInputFramesSinceLastDebug, 0);
            Interlocked.Exchange(ref _mixerMicOnlyFramesSinceLastDebug, 0);
            Interlocked.Exchange(ref _mixerSystemOnlyFramesSinceLastDebug, 0);
            Interlocked.Exchange(ref _mixerCounterpartWaitsSinceLastDebug, 0);
            Interlocked.Exchange(ref _mixerCounterpartWaitRecoveriesSinceLastDebug, 0);
            Interlocked.Exchange(ref _mixerCounterpartWaitTimeoutsSinceLastDebug, 0);
        }

        /// <summary>
        /// Records one 40 ms wait for the missing input; recovered is true only when the retry
        /// produced a frame and was no longer waiting. Otherwise the wait counts as a timeout.
        /// </summary>
        private void ReportMixerCounterpartWait(bool recovered)
        {
            Interlocked.Increment(ref _mixerCounterpartWaitsSinceLastDebug);
            if (recovered)
            {
                Interlocked.Increment(ref _mixerCounterpartWaitRecoveriesSinceLastDebug);
                return;
            }

            Interlocked.Increment(ref _mixerCounterpartWaitTimeoutsSinceLastDebug);
        }

        /// <summary>
        /// Tracks per-input RMS inputs and peak levels over roughly one-second windows, then
        /// snapshots and zeroes them.
        /// </summary>
        private void RecordMixerInputLevels(bool micReady, bool systemReady)
        {
            if (!ENABLE_MIXER_INPUT_LEVEL_IMMEDIATE_DIAGNOSTICS)
            {
                return;
            }

            if (micReady)
            {
                AccumulatePcm16Level(micFrameBuffer, ref _micInputLevelSumSquares, ref _micInputLevelSampleCount, ref _micInputLevelPeak);
            }

            if (systemReady)
            {
                AccumulatePcm16Level(systemFrameBuffer, ref _systemInputLevelSumSquares, ref _systemInputLevelSampleCount, ref _systemInputLevelPeak);
            }

            var now = Stopwatch.GetTimestamp();
            if (_mixerInputLevelLastDebugTimestamp != 0 &&
                now - _mixerInputLevelLastDebugTimestamp < Stopwatch.Frequency)
            {
                return;
            }

            _mixerInputLevelLastDebugTimestamp = now;
            GetAndResetPcm16Level(ref _micInputLevelSumSquares, ref _micInputLevelSampleCount, ref _micInputLevelPeak);
            GetAndResetPcm16Level(ref _systemInputLevelSumSquares, ref _systemInputLevelSampleCount, ref _systemInputLevelPeak);
        }

        /// <summary>
        /// Reads MIXER_FRAME_BYTES of little-endian 16-bit samples, so the buffer must hold at
        /// least that many bytes. Bytes 0x00,0x80 give -32768; the cast to int before Math.Abs
        /// yields 32768 without overflow, and the square 1073741824 is summed in a long.
        /// </summary>
        private static void AccumulatePcm16Level(byte[] buffer, ref long sumSquares, ref int sampleCount, ref int peak)
        {
            for (var offset = 0; offset < MIXER_FRAME_BYTES; offset += 2)
            {
                var sample = (short)(buffer[offset] | buffer[offset + 1] << 8);
                var magnitude = Math.Abs((int)sample);
                sumSquares += (long)sample * sample;
                sampleCount++;
                if (magnitude > peak)
                {
                    peak = magnitude;
                }
            }
        }

        /// <summary>
        /// Snapshots the running sums into a MixerInputLevel and zeroes them so the next window
        /// starts empty.
        /// </summary>
        private static MixerInputLevel GetAndResetPcm16Level(ref long sumSquares, ref int sampleCount, ref int peak)
        {
            var level = new MixerInputLevel(sumSquares, sampleCount, peak);
            sumSquares = 0;
            sampleCount = 0;
            peak = 0;
            return level;
        }

        /// <summary>
        /// Skips the indicator update when the previous one was less than 50 ms ago; a zero
        /// timestamp means no update has happened yet.
        /// </summary>
        private void UpdateVolumeIndicatorIfNeeded(byte[] buffer)
        {
            var now = Stopwatch.GetTimestamp();
            var lastUpdate = Interlocked.Read(ref _perfLastMicIndicatorTimestamp);
            if (lastUpdate != 0 && ((now - lastUpdate) * 1000.0 / Stopwatch.Frequency) < MIC_INDICATOR_UPDATE_INTERVAL_MS)
            {
                return;
            }

            Interlocked.Exchange(ref _perfLastMicIndicatorTimestamp, now);
            SetVolumeLevel(buffer);
        }

        /// <summary>
        /// Consumes a one-shot suspend request: the flag is cleared before TurnOff, and true tells
        /// the caller that recognition was turned off.
        /// </summary>
        private bool HandleRecognitionSuspend()
        {
            if (!recognitionSuspend)
            {
                return false;
            }

            recognitionSuspend = false;
            TurnOff();
            return true;
        }

        /// <summary>
        /// Runs until the token is cancelled, processing on each tick the number of frames
        /// GetMixerFramesToProcess allows. Gaps between ticks of 120 ms or more are counted as slow
        /// ticks.
        /// </summary>
        private async Task MixAndSendLoopAsync(CancellationToken token)
        {
            try
            {
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(MIXER_TICK_MILLISECONDS));
                var lastTickTimestamp = Stopwatch.GetTimestamp();
                while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
                {
                    var tickTimestamp = Stopwatch.GetTimestamp();
                    var tickIntervalMs = (long)((tickTimestamp - lastTickTimestamp) * 1000.0 / Stopwatch.Frequency);
                    lastTickTimestamp = tickTimestamp;
                    var availableFrames = GetAvailableMixedFrameCount();
                    if (tickIntervalMs >= PERF_SLOW_MIX_TICK_MS)
                    {
                        Interlocked.Increment(ref _perfSlowMixTicks);
                    }

                    var framesToProcess = GetMixerFramesToProcess(availableFrames);
                    var waitedForCounterpartThisTick = false;
                    for (var index = 0; index < framesToProcess; index++)
                    {
                        // When only one input has a frame, the first such case in a tick waits 40
                        // ms once and retries. Later cases in the same tick skip the wait and go
                        // straight to the call with true, so a tick is delayed by at most one
                        // wait.
                        var frame = BuildMixedFrameForTick(false, out var waitingForCounterpart);
                        if (frame is null && waitingForCounterpart && !waitedForCounterpartThisTick)
                        {
                            waitedForCounterpartThisTick = true;
                            await Task.Delay(MIXER_COUNTERPART_WAIT_MILLISECONDS, token).ConfigureAwait(false);
                            frame = BuildMixedFrameForTick(false, out waitingForCounterpart);
                            ReportMixerCounterpartWait(frame is not null && !waitingForCounterpart);
                        }

                        if (frame is null && waitingForCounterpart)
                        {
                            frame = BuildMixedFrameForTick(true, out _);
                        }

                        // A null frame ends this tick's batch; the remaining frames are left for
                        // the next tick.
                        if (frame is null)
                        {
                            break;
                        }

                        // QueueMixedFrameForProcessing may return null, in which case nothing is
                        // processed for this frame.
                        var processingFrame = QueueMixedFrameForProcessing(frame, out var audioEventInput);
                        if (processingFrame is not null)
                        {
                            ProcessMixedAudioFrame(processingFrame, audioEventInput);
                        }
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        /// <summary>
        /// Shared audio-event recognition is used only when enabled for this instance, battery-save
        /// mode is not on (a null setting counts as off), and the shared service is running.
        /// </summary>
        private bool ShouldUseSharedAudioEventRecognition =>
            useSharedAudioEventRecognition &&
            RecognitionSetting?.IsBatterySaveMode != true &&
            AudioEventRecognitionService.Instance.IsRunning;

        /// <summary>
        /// The per-session setting takes precedence over the application-wide one, so changes
        /// written through this property affect whichever object is active.
        /// </summary>
        private RecordingSetting RecognitionSetting =>
            sessionRecordingSetting ?? AppContext.Settings.RecordingSetting;

        /// <summary>
        /// Marks the dictionary as edited; onNext reloads it and then resends the phrase list, so
        /// the server's hints match the edited dictionary. The interim cache is cleared first so
        /// old corrections are not reused.
        /// </summary>
        public void SetEditDictionary()
        {
            interimTextCache.Invalidate();
            editDictionary = true;
        }

        /// <summary>
        /// The cache lock is held across invalidation and the dictionary change so interim text is
        /// never corrected with a half-updated replacement pair.
        /// </summary>
        public void SetRealtimeDictionary(string first, string second)
        {
            lock (interimTextCache.SyncRoot)
            {
                interimTextCache.Invalidate();
                wordDictionary.SetRealtimeReplaceDictionary(first, second);
            }
        }

        /// <summary>
        /// Re-initializes dictionaries under the interim cache lock; returns false when VAD,
        /// dictionary loading or the MeCab check fails.
        /// </summary>
        public bool DictionaryInit()
        {
            lock (interimTextCache.SyncRoot)
            {
                interimTextCache.Invalidate();
                return DictionaryInitCore();
            }
        }

        private bool DictionaryInitCore()
        {
            try
            {
                // Cleared first so a message from an earlier failed attempt does not survive a
                // successful retry.
                vadInitializationErrorMessage = null;
                // The VAD is created once, with 20 ms frames at 16 kHz, matching the 16000 sample
                // rate sent in the streaming config.
                if (vad is null)
                {
                    vad = new WebRtcVad
                    {
                        OperatingMode = fallbackVadMode,
                        FrameLength = FrameLength.Is20ms,
                        SampleRate = SampleRate.Is16kHz
                    };
                }

                // Lite users always load the dictionary folder for this fixed group code; others
                // use their own group code.
                var groupCode = AppContext.User.Version == SchemaVersionEnum.Lite
                    ? "deh_12345"
                    : AppContext.User.GroupCode;
                wordDictionary.InitDictionary(AppConfig.DictionaryPath.DicPath + "\\" + groupCode);

                // On MeCab's first run an empty string is tokenized as a check; an error turns the
                // microphone off and fails initialization.
                if (!wordDictionary.mecabFirstRunFlg)
                {
                    wordDictionary.MecabExecute("", out bool isError);
                    if (isError)
                    {
                        MicOff_Handle();
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                vadInitializationErrorMessage = CommunicationErrorMessages.BuildRenlaNorMessage(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Corrects recognized text in place: Japanese text is tokenized by MeCab and mapped
        /// through the dictionaries token by token. Other languages get plain string replacement,
        /// and English also gets phrase replacement. includeServerDictionary false limits every
        /// step to the user dictionary. Matched entries are appended to words, and a blank result
        /// falls back to the input.
        /// </summary>
        public string replaceByDictionary(string txt, ref List<string> words, string lang, bool includeServerDictionary = true)
        {
            var originalText = txt ?? string.Empty;
            // After disposal the dictionaries are not touched and the input is returned unchanged,
            // with null turned into an empty string.
            if (mIsDisposed)
            {
                return originalText;
            }

            string txt_conv = string.Empty;
            if (lang == "japanese")
            {
                txt = removeDoublePunctuationMarks(txt);
                List<WordsResult> mecabResult = wordDictionary.MecabExecute(txt, out _);
                string basetxt = String.Empty;
                // With tokens, ReadDictionary rebuilds the text from the token results before
                // string replacement; with no tokens, replacement runs on the raw text instead.
                if (mecabResult.Count > 0)
                {
                    if (includeServerDictionary)
                    {
                        wordDictionary.ReadDictionary(mecabResult, ref txt_conv, ref basetxt, ref words);
                    }
                    else
                    {
                        wordDictionary.ReadDictionaryOnlyUser(mecabResult, ref txt_conv, ref basetxt, ref words);
                    }

                    txt_conv = includeServerDictionary
                        ? wordDictionary.ReplaceDictionary(txt_conv, ref words, true, true)
                        : wordDictionary.ReplaceDictionaryOnlyUser(txt_conv, ref words, true, true);
                }
                else
                {
                    txt_conv = includeServerDictionary
                        ? wordDictionary.ReplaceDictionary(txt, ref words, true, true)
                        : wordDictionary.ReplaceDictionaryOnlyUser(txt, ref words, true, true);
                }
            }
            else
            {
                txt_conv = includeServerDictionary
                    ? wordDictionary.ReplaceDictionary(txt, ref words, true, false)
                    : wordDictionary.ReplaceDictionaryOnlyUser(txt, ref words, true, false);
                if (lang == "english")
                {
                    txt_conv = wordDictionary.ReplaceEnglishDictionaryByPhrase(txt_conv);
                }
            }

            // Realtime replacements run last in every language, so they apply on top of all other
            // dictionary results.
            txt_conv = wordDictionary.RealtimeReplaceDictionary(txt_conv, ref words);

            return string.IsNullOrWhiteSpace(txt_conv) ? originalText : txt_conv;
        }


        /// <summary>
        /// Collapses doubled Japanese punctuation with replacements applied in order; for example
        /// "はい。。、" becomes "はい。、" and then "はい。". Any exception is logged and the text is returned
        /// unchanged.
        /// </summary>
        private string removeDoublePunctuationMarks(string transcript)
        {
            try
            {
                return transcript.Replace("。。", "。").Replace("、、", "、").Replace("？？", "？").Replace("。、", "。").Replace("、。", "、");
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                return transcript;
            }
        }

        /// <summary>
        /// Builds the initial connection metadata from the current config, a fresh access token and
        /// the user's group code. It also keeps a diagnostic summary in
        /// grpcAuthenticationDiagnostics and traces it with the current attempt number.
        /// </summary>
        public Metadata getMetaData()
        {
            var result = BuildStreamingConfig();
            LogStreamingConfig("initial-metadata", result.Config);
            var accessToken = YyApisTokenProvider.GetAccessToken();
            var metadata = StreamingConfigBuilder.BuildMetadata(
                result.Config,
                accessToken,
                AppContext.User.GroupCode);
            grpcAuthenticationDiagnostics =
                YyApisAuthenticationDiagnostics.MetadataSummary(metadata) + " " +
                YyApisTokenProvider.GetDiagnosticSnapshot();
            DiagnosticTrace.Trace($"YYAPIsAuth[ConnectMetadata] attempt={grpcAuthenticationAttempt} {grpcAuthenticationDiagnostics}");
            return metadata;
        }

        /// <summary>
        /// Pushes a rebuilt config with phrase hints onto the live stream; it does nothing when no
        /// call is open, and it holds speechSeparationLock so the config and the separation state
        /// stay consistent.
        /// </summary>
        public void setStreamingConfig()
        {
            try
            {
                lock (speechSeparationLock)
                {
                    if (_call is null)
                    {
                        return;
                    }

                    var result = BuildStreamingConfigWithPhraseList();
                    LogStreamingConfig("runtime-update", result.Config);
                    SendConfig(result.Config, resetAudioHistory: true);
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        /// <summary>
        /// Writes the new languages into the active settings and then pushes them to the stream.
        /// Translation is enabled only when the languages differ, and auto-detect also needs them
        /// to differ: English to English turns both off even if auto-detect was requested.
        /// </summary>
        internal void UpdateRecognitionLanguages(
            LangEnumes sourceLanguage,
            LangEnumes translationLanguage,
            bool enableAutoLanguageDetection)
        {
            var settings = RecognitionSetting;
            settings.Lang = (int)sourceLanguage;
            settings.IsTranslationEnable = sourceLanguage != translationLanguage;
            settings.TranslationLang = (int)translationLanguage;
            settings.IsAutoLangDetect = enableAutoLanguageDetection &&
                sourceLanguage != translationLanguage;
            setStreamingConfig();
        }

        /// <summary>
        /// A null or blank endpoint id never matches; surrounding whitespace is trimmed before the
        /// ordinal comparison with "1".
        /// </summary>
        private bool IsGoogleRecognitionEndpoint() =>
            string.Equals(
                RecognitionSetting.SelectedSpeechEndpointId?.Trim(),
                "1",
                StringComparison.Ordinal);

        /// <summary>
        /// Unlike setStreamingConfig, this update is skipped entirely for the Google endpoint,
        /// because no phrase hints are sent there.
        /// </summary>
        public void SendPhreaseList()
        {
            try
            {
                lock (speechSeparationLock)
                {
                    if (_call is null || IsGoogleRecognitionEndpoint())
                    {
                        return;
                    }

                    var result = BuildStreamingConfigWithPhraseList();
                    LogStreamingConfig("dictionary-update", result.Config);
                    SendConfig(result.Config, resetAudioHistory: true);
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        private StreamingConfigBuildResult BuildStreamingConfig()
        {
            return BuildStreamingConfigForSeparation(separationSessionSnapshot);
        }

        /// <summary>
        /// Every build sets isSpeechDropLength to 5 as a side effect, so building a config also
        /// resets that speech drop length.
        /// </summary>
        private StreamingConfigBuildResult BuildStreamingConfigForSeparation(
            SpeechSeparationSettings profile)
        {
            var result = StreamingConfigBuilder.Build(
                RecognitionSetting,
                ENCODING,
                SAMPLE_RATE,
                ENABLE_WORD,
                MODEL,
                DIARIZATION_MODEL,
                enableInterimResults: ENABLE_INTERIM_RESULTS,
                separationSnapshot: profile);

            isSpeechDropLength = VAD_CONSECUTIVE_OFF_CHUNK_COUNT_BEFORE_STOP;
            return result;
        }

        private StreamingConfigBuildResult BuildStreamingConfigWithPhraseList()
        {
            return AppendPhraseList(BuildStreamingConfig());
        }

        /// <summary>
        /// Adds up to MAX_RENLANOR_PHRASE_LIST_COUNT phrase contexts to the given config and returns
        /// the same result object; a null phrase list is passed through to the builder. A warning
        /// is logged when the list was cut.
        /// </summary>
        private StreamingConfigBuildResult AppendPhraseList(StreamingConfigBuildResult result)
        {
            if (IsGoogleRecognitionEndpoint())
            {
                return result;
            }

            var phraseListResult = PhraseListConfigBuilder.Build(
                wordDictionary?.phraseList,
                MAX_RENLANOR_PHRASE_LIST_COUNT);
            if (phraseListResult.WasTrimmed)
            {
                ClsLog.Warn($"YYAPIs PhraseList was trimmed from {phraseListResult.OriginalCount} to {phraseListResult.SentCount} entries before sending.");
            }
            foreach (var context in phraseListResult.Config.PhraseContexts)
            {
                result.Config.PhraseContexts.Add(context);
            }

            return result;
        }

        private void LogStreamingConfig(string source, StreamingConfig config)
        {
            var settings = RecognitionSetting;
            var endpoints = string.Join(",",
                config.CustomSpeechEndpoints.Select(endpoint => $"{endpoint.EndpointId}:{endpoint.LanguageCode}"));
        }

        /// <summary>
        /// Stops the stream at most once per session: the call waits for the stop lock, and a stale
        /// expectedGeneration returns without touching the newer session. Adding to the queue is
        /// closed so the sender can drain for up to 2 s; once drained, the request stream is
        /// completed and the receive loop gets up to 2 s to take the server's last results and
        /// end. The generation is then advanced so queued writes from the old session skip their
        /// write, and cancellation, the call, up to 1 s for the receive loop and the channel
        /// follow in that order.
        /// </summary>
        private async Task GracefulStopAsync(int? expectedGeneration = null)
        {
            await _grpcStopLock.WaitAsync().ConfigureAwait(false);
            if (expectedGeneration.HasValue &&
                expectedGeneration.Value != Volatile.Read(ref grpcSessionGeneration))
            {
                // The lock is released by hand here because this return happens before the try
                // whose finally normally releases it.
                _grpcStopLock.Release();
                return;
            }

            try
            {
                StopObservingSpeechSeparationUpdates();
                lock (_grpcStateLock)
                {
                    // When nothing is open there is nothing to stop, but returning still runs the
                    // finally block, which disposes leftovers and releases the stop lock.
                    if (!isStreaming && _sendQueue is null && _call is null && grpcChannel is null && _cts is null)
                    {
                        return;
                    }

                    isStreaming = false;
                }

                LogRecognitionPerfSummary("stop");
                _grpcConnected = false;

                var stoppingQueue = _sendQueue;
                var stoppingCall = _call;
                stoppingQueue?.CompleteAdding();
                if (!await GrpcStreamingResources.TryWaitAsync(stoppingQueue?.WaitForCompletionAsync(), TimeSpan.FromSeconds(2)).ConfigureAwait(false))
                {
                    ClsLog.Warn("gRPC shutdown drain timed out; canceling the active call.");
                }
                else
                {
                    await GrpcStreamingResources.CompleteRequestStreamAsync(stoppingCall).ConfigureAwait(false);
                    await GrpcStreamingResources.TryWaitAsync(_rxTask, TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                }

                responseMonitor?.Dispose();
                responseMonitor = null;
                // The generation advances before cancellation, so a write lambda still in the
                // queue sees a mismatched generation and returns without writing.
                AdvanceGrpcSessionGeneration();
                if (_cts is not null && !_cts.IsCancellationRequested)
                {
                    _cts.Cancel();
                }

                if (_call is not null)
                {
                    GrpcStreamingResources.DisposeCall(_call!);
                    _call = null;
                }

                await GrpcStreamingResources.TryWaitAsync(_rxTask, TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                if (grpcChannel is not null)
                {
                    GrpcStreamingResources.DisposeChannel(grpcChannel!);
                    grpcChannel = null;
                }
                dalveTecClient = null;
            }
            finally
            {
                responseMonitor?.Dispose();
                responseMonitor = null;
                _sendQueue?.Dispose();
                _sendQueue = null;
                _rxTask = null;
                _cts?.Dispose();
                _cts = null;
                _grpcStopLock.Release();
            }
        }

        /// <summary>
        /// Speech audio is gated: nothing is queued while speech output is active or edit playback
        /// is running.
        /// </summary>
        public void SendAudioData(byte[] data)
        {
            TrySendAudioData(data, bypassSpeechOutputGate: false);
        }

        /// <summary>
        /// Keep-alive audio skips that gate so the stream keeps receiving data while output is
        /// playing.
        /// </summary>
        private void SendKeepAliveAudio(byte[] data)
        {
            TrySendAudioData(data, bypassSpeechOutputGate: true);
        }

        /// <summary>
        /// Queues one audio write and returns true only if it was queued. The session generation
        /// and queue depth are captured now, and the write itself runs later on the sender task.
        /// </summary>
        private bool TrySendAudioData(
            byte[] data,
            bool bypassSpeechOutputGate,
            long separationVoiceFrame = 0)
        {
            try
            {
                if (data is null || data.Length == 0 ||
                    _call is null || _sendQueue is null || (!bypassSpeechOutputGate &&
                    ((IsSpeechOutputActiveHandler?.Invoke() ?? false) || (IsEditPlayingHandler?.Invoke() ?? false))))
                {
                    return false;
                }

                var metrics = responseMonitor;
                var audioBytes = ByteString.CopyFrom(data);
                var generation = Volatile.Read(ref grpcSessionGeneration);
                // Once adding is completed during shutdown, nothing is queued and the method falls
                // through to return false.
                if (!_sendQueue.IsAddingCompleted)
                {
                    var queueCount = _sendQueue.Count;
                    UpdateMax(ref _perfMaxSendQueueCount, queueCount);
                    var enqueueTimestamp = Stopwatch.GetTimestamp();
                    var enqueued = _sendQueue.TryAdd(async (call) =>
                    {
                        // Edit playback is checked again when the write runs, since it may have
                        // started while the item waited in the queue.
                        if (!bypassSpeechOutputGate && (IsEditPlayingHandler?.Invoke() ?? false))
                        {
                            return;
                        }

                        var waitMs = ElapsedMilliseconds(enqueueTimestamp);
                        var writeStart = Stopwatch.GetTimestamp();
                        var writeCompletion = new TaskCompletionSource(
                            TaskCreationOptions.RunContinuationsAsynchronously);
                        long audioStart;
                        lock (sentAudioTimelineLock)
                        {
                            // A write queued before a stop or reconnect belongs to an old
                            // generation and is dropped without touching the timeline.
                            if (generation != grpcSessionGeneration)
                            {
                                return;
                            }

                            // The write's offset is taken from the end of the sent-audio timeline.
                            // The pending completion and end offset are published under the same
                            // lock so code holding that lock can see the write in flight.
                            audioStart = sentAudioTimeline.EndOffset;
                            activeAudioWriteCompletion = writeCompletion;
                            activeAudioWriteEnd = audioStart + audioBytes.Length;
                        }

                        try
                        {
                            if (separationVoiceFrame != 0)
                            {
                                RecordSpeechSeparationVoiceWrite(
                                    separationVoiceFrame,
                                    audioStart,
                                    generation);
                            }
                            metrics?.AudioWriteStarting(audioBytes.Length);
                            await call.WriteAsync(new StreamRequest { Audiobytes = audioBytes }).ConfigureAwait(false);
                            // If the written audio cannot be recorded for this generation, the
                            // timing and slow-write counters are skipped.
                            if (!RecordWrittenAudio(audioBytes.Span, generation))
                            {
                                return;
                            }
                        }
                        catch
                        {
                            // A failed write marks the response monitor as interrupted and
                            // rethrows, so the failure reaches the sender task.
                            metrics?.SetInterrupted(true);
                            throw;
                        }
                        finally
                        {
                            lock (sentAudioTimelineLock)
                            {
                                // Only this write's own completion is cleared, in case a later
                                // write has already replaced it.
                                if (ReferenceEquals(activeAudioWriteCompletion, writeCompletion))
                                {
                                    activeAudioWriteCompletion = null;
                                    activeAudioWriteEnd = 0;
                                }
                            }
                            writeCompletion.TrySetResult();
                        }

                        var writeMs = ElapsedMilliseconds(writeStart);
                        Interlocked.Increment(ref _perfAudioWrites);
                        UpdateMax(ref _perfMaxWriteMs, writeMs);
                        // Writes taking 200 ms or more are counted and logged with their queue
                        // wait and the queue depth seen when they were queued.
                        if (writeMs >= PERF_SLOW_WRITE_MS)
                        {
                            Interlocked.Increment(ref _perfSlowWrites);
                            LogRecognitionPerfWarn(GrpcStreamingLogMessages.SlowAudioWrite(audioBytes.Length, waitMs, writeMs, queueCount));
                        }
                    });

                    if (enqueued)
                    {
                        Interlocked.Increment(ref _perfAudioEnqueued);
                    }
                    else
                    {
                        // A full queue drops the audio; the warning is logged at most once per 5 s
                        // while the drop counter keeps counting.
                        Interlocked.Increment(ref _perfAudioDropped);
                        var now = Stopwatch.GetTimestamp();
                        var lastDropLog = Interlocked.Read(ref _perfLastQueueDropLogTimestamp);
                        if (lastDropLog == 0 || ((now - lastDropLog) * 1000.0 / Stopwatch.Frequency) >= 5000)
                        {
                            Interlocked.Exchange(ref _perfLastQueueDropLogTimestamp, now);
                            LogRecognitionPerfWarn(GrpcStreamingLogMessages.AudioQueueDrop(data.Length, _sendQueue.Count, Interlocked.Read(ref _perfAudioDropped)));
                        }
                    }

                    return enqueued;
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }

            return false;
        }


        /// <summary>
        /// The config is not sent while speech output is active. With resetAudioHistory, the
        /// sent-audio buffer is moved into escapeBuffer along with its start offset, then cleared
        /// with removedOffsetIndex back to 0, so audio sent before the new config is kept apart
        /// from audio sent after it.
        /// </summary>
        public void SendConfig(StreamingConfig config, bool resetAudioHistory = true)
        {
            try
            {
                if (_call is null || _sendQueue is null || (IsSpeechOutputActiveHandler?.Invoke() ?? false))
                {
                    return;
                }

                // Keep the config write in the same send queue as audio so the
                // server receives config before any later audio.
                TryQueueStreamingConfig(config, restartsAudioOrigin: resetAudioHistory);

                if (!resetAudioHistory)
                {
                    return;
                }

                // _audioLock keeps the copy and the clear atomic with respect to other code that
                // appends to sendedBuffer under the same lock.
                lock (_audioLock)
                {
                    escapeBuffer = new List<byte>(sendedBuffer.ToArray());
                    escapeOffsetIndex = sendedBuffer.StartOffset;
                    sendedBuffer.Clear();
                    removedOffsetIndex = 0;
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }
    }
}
