/*
 * Captures microphone and system-playback audio through WASAPI sessions and brings either capture
 * back after it fails or stops. Each source gets its own buffer and resampler pipeline; the live
 * pipeline fields are swapped under a per-source lock, and the audio callbacks hand raw blocks off
 * to conversion workers. Every capture handler is bound to the pipeline generation that was
 * current when its session was made. Callbacks and recovery requests from older generations are
 * therefore dropped. Mic blocks also feed a peak-level indicator, and speech decisions pass
 * through a hangover smoother. Hearing-aid protection state decides which render device is looped
 * back.
 */
using Grpc.Net.Client;
using NAudio;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Obnoza;
using ZalreLia.Audio;
using ZalreLia.Audio.Buffers;
using ZalreLia.Audio.Capture;
using ZalreLia.Audio.Diagnostics;
using ZalreLia.Audio.Processing;
using ZalreLia.Audio.Recognition;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.Services.Networking;
using ZalreLia.Speech.Streaming;

namespace ZalreLia.Speech.RenlaNorRecognition
{
    internal partial class SpeechToTextRENLANOR : IDisposable
    {
        /// <summary>
        /// 16000 samples/s × 2 bytes × 180 s = 5,760,000 bytes, so this limit must be changed
        /// whenever SAMPLE_RATE or BYTES_PER_SAMPLE changes.
        /// </summary>
        const int SAVE_BUFFER_LIMIT = 5760000; //save 3 minute buffer
        const int SAMPLE_RATE = 16000;
        const int AEC_SAMPLE_RATE = 16000;
        const int AEC_INITIAL_STREAM_DELAY_MILLISECONDS = 0;
        const int AEC_REFERENCE_GAP_RESTART_COOLDOWN_SECONDS = 30;
        const int AEC_DIAGNOSTIC_DURATION_SECONDS = 60;
        const bool ENABLE_PC_CONNECTION_PRIORITY_MODE = false;
        /// <summary>
        /// 16-bit mono PCM. Every byte size below is derived as rate × this × milliseconds / 1000.
        /// </summary>
        const int BYTES_PER_SAMPLE = 2;
        const int MIXER_FRAME_MILLISECONDS = 20;
        const int MIXER_COUNTERPART_WAIT_MILLISECONDS = 40;
        const double FIXED_MIX_MIC_GAIN = 1.0;
        const double FIXED_MIX_SYSTEM_GAIN = 1.0;
        /// <summary>
        /// With either priority pair, two full-scale inputs sum to at most full scale (0.7 + 0.3 =
        /// 1.0 and 0.0 + 1.0 = 1.0). The fixed 1.0/1.0 pair can reach twice full scale.
        /// </summary>
        const double MIC_SPEECH_PRIORITY_MIC_GAIN = 0.70;
        const double MIC_SPEECH_PRIORITY_SYSTEM_GAIN = 0.30;
        const double MIC_SILENT_PRIORITY_MIC_GAIN = 0.00;
        const double MIC_SILENT_PRIORITY_SYSTEM_GAIN = 1.00;
        /// <summary>
        /// 400 ms is 20 mixer frames of 20 ms, and the 60 ms transition is 3 frames.
        /// </summary>
        const int MIC_SPEECH_PRIORITY_HANGOVER_MILLISECONDS = 400;
        const int MIC_SPEECH_PRIORITY_GAIN_TRANSITION_MILLISECONDS = 60;
        /// <summary>
        /// 16000 × 2 × 20 / 1000 = 640 bytes per frame. MIXER_PROCESS_BYTES is then 5 × 640 = 3200
        /// bytes, or 100 ms.
        /// </summary>
        const int MIXER_FRAME_BYTES = SAMPLE_RATE * BYTES_PER_SAMPLE * MIXER_FRAME_MILLISECONDS / 1000;
        const int MIXER_PROCESS_FRAME_COUNT = 5;
        const int MIXER_PROCESS_BYTES = MIXER_FRAME_BYTES * MIXER_PROCESS_FRAME_COUNT;
        const int RENLANOR_VAD_ON_AUDIO_PRE_ROLL_MILLISECONDS = 500;
        /// <summary>
        /// 16000 × 2 × 500 / 1000 = 16000 bytes of audio.
        /// </summary>
        const int RENLANOR_VAD_ON_AUDIO_PRE_ROLL_BYTES =
            SAMPLE_RATE * BYTES_PER_SAMPLE * RENLANOR_VAD_ON_AUDIO_PRE_ROLL_MILLISECONDS / 1000;
        const int VAD_CONSECUTIVE_OFF_CHUNK_COUNT_BEFORE_STOP = 5;
        /// <summary>
        /// At 20 ms per frame, these bounds are 100 ms and 500 ms of audio per tick.
        /// </summary>
        const int MIXER_MIN_TICK_FRAME_COUNT = 5;
        const int MIXER_MAX_TICK_FRAME_COUNT = 25;
        const int MIC_INDICATOR_UPDATE_INTERVAL_MS = 50;
        const int MAX_RENLANOR_PHRASE_LIST_COUNT = 499;
        const int CAPTURE_BUFFER_MILLISECONDS = 500;
        const int RESAMPLER_BUFFER_MILLISECONDS = 200;
        const int MIC_RESAMPLER_QUALITY = 10;
        const int SYSTEM_MIX_RESAMPLER_QUALITY = 10;
        const AudioResamplerBackend SYSTEM_MIX_RESAMPLER_BACKEND = AudioResamplerBackend.Wdl;
        const int AEC_RENDER_RESAMPLER_QUALITY = 10;
        const int SYSTEM_RESAMPLER_DIAGNOSTIC_INTERVAL_SECONDS = 10;
        const int MIXER_FRAME_AVAILABILITY_DIAGNOSTIC_INTERVAL_SECONDS = 10;
        const int MIXER_INPUT_LEVEL_DIAGNOSTIC_INTERVAL_SECONDS = 1;
        /// <summary>
        /// Measured durations at or above these millisecond values are logged as perf warnings, as
        /// OnRecordDataAvailable does with PERF_SLOW_AUDIO_CALLBACK_MS.
        /// </summary>
        const int PERF_SLOW_AUDIO_CALLBACK_MS = 80;
        const int PERF_SLOW_MIX_TICK_MS = 120;
        const int PERF_SLOW_VAD_MS = 40;
        const int PERF_SLOW_WRITE_MS = 200;
        const int PERF_SLOW_RESPONSE_PROCESS_MS = 120;
        const int PERF_SLOW_RESPONSE_GAP_MS = 1500;
        const int PERF_SLOW_GET_AUDIO_MS = 80;
        const string ENCODING = "LINEAR16";
        const bool ENABLE_WORD = true;

        const int MODEL = 10;
        const int DIARIZATION_MODEL = 11;
        const bool ENABLE_INTERIM_RESULTS = true;
        WasapiCaptureSession? micCaptureSession;
        WasapiCaptureSession? systemCaptureSession;
        /// <summary>
        /// Volatile because capture callbacks and recovery predicates read it on other threads.
        /// While false, RequestSystemLoopbackRestart does nothing and pending loopback recovery is
        /// abandoned.
        /// </summary>
        private volatile bool systemCaptureExpected;
        private bool systemCaptureWithMic;
        /// <summary>
        /// Stopwatch timestamp of the last loopback restart attempt. Zero means no restart yet,
        /// which disables the AEC-gap cooldown.
        /// </summary>
        private long systemCaptureLastRestartTimestamp;
        DalveTec.DalveTecClient? dalveTecClient;


        // gRPC & Streaming
        private GrpcChannel? grpcChannel;
        /// <summary>
        /// While false, DisplayMicIndicator shows NotReady whatever the voice state is. The
        /// response loop sets it when the stream answers and clears it when the loop ends.
        /// </summary>
        private volatile bool _grpcConnected;
        public bool isStreaming;

        private WebRtcVadSharp.WebRtcVad? vad;
        private string? vadInitializationErrorMessage;
        /// <summary>
        /// VAD_STATUS value. DisplayMicIndicator maps 2 to RemarkOn and 1 to VoiceActive; any
        /// other value shows Idle.
        /// </summary>
        public int vadStatus;

        private bool mIsDisposed;
        RecognitionAudioRangeDiagnostics? lastFinalAudioRangeDiagnostics;
        TaskCompletionSource? activeAudioWriteCompletion;
        long activeAudioWriteEnd;
        GrpcRecognitionAudioOrigins grpcRecognitionAudioOrigins;
        /// <summary>
        /// Capture handlers capture this value when their session is created, and their events are
        /// dropped once IsCurrentAudioPipelineGeneration no longer accepts it. This stops a
        /// replaced device from feeding or restarting the new pipeline.
        /// </summary>
        int audioPipelineGeneration;
        int audioPipelineRestarting;
        bool sendRenlaNorAudioPreRollOnNextSpeechFrame;
        long removedOffsetIndex = 0;
        long escapeOffsetIndex = 0;
        public WaveFormat? recorderWaveFormat;
        bool editDictionary = false;
        bool recognitionSuspend = false;
        private readonly RecordingSetting sessionRecordingSetting;
        private SpeechSeparationSettings? separationSessionSnapshot;
        private readonly bool useSharedAudioEventRecognition;
        private readonly bool enableBluetoothMicWarmup;
        private readonly WebRtcVadSharp.OperatingMode fallbackVadMode;
        int aecRefreshPending;
        string? aecDiagnosticDirectory;
        string? aecDiagnosticSessionId;
        byte[]? byteBuffer;
        byte[]? aecSystemByteBuffer;
        byte[]? micByteBuffer;
        bool lastMixedFrameHadMic;
        bool lastMixedFrameHadSystem;
        long _mixerBothInputFramesSinceLastDebug;
        long _mixerMicOnlyFramesSinceLastDebug;
        long _mixerSystemOnlyFramesSinceLastDebug;
        long _mixerCounterpartWaitsSinceLastDebug;
        long _mixerCounterpartWaitRecoveriesSinceLastDebug;
        long _mixerCounterpartWaitTimeoutsSinceLastDebug;
        long _mixerFrameAvailabilityLastDebugTimestamp;
        long _micInputLevelSumSquares;
        int _micInputLevelSampleCount;
        int _micInputLevelPeak;
        long _systemInputLevelSumSquares;
        int _systemInputLevelSampleCount;
        int _systemInputLevelPeak;
        long _mixerInputLevelLastDebugTimestamp;
        int _micSpeechPriorityHangoverFrames;
        bool _micSpeechPriorityActive;
        BufferedWaveProvider? bufferSteamer;
        BufferedWaveProvider? aecSystemBufferSteamer;
        BufferedWaveProvider? micBufferSteamer;
        IWaveProvider? resampler;
        IWaveProvider? aecSystemResampler;
        IWaveProvider? micResampler;
        WebRtcAec3Pipeline? aecPipeline;
        TimedPcmWaveDiagnosticWriter? aecCaptureInputDiagnosticWriter;
        TimedPcmWaveDiagnosticWriter? aecCaptureOutputDiagnosticWriter;
        TimedPcmWaveDiagnosticWriter? aecCaptureOutput16kDiagnosticWriter;
        TimedPcmWaveDiagnosticWriter? micCaptureRawDiagnosticWriter;
        TimedPcmWaveDiagnosticWriter? systemLoopbackRawDiagnosticWriter;
        TimedPcmWaveDiagnosticWriter? aecRenderInputDiagnosticWriter;
        TimedPcmWaveDiagnosticWriter? systemMixInputDiagnosticWriter;
        TimedPcmWaveDiagnosticWriter? mixedOutputDiagnosticWriter;
        bool aecEnabled;
        int skipCount = 0;
        public int labelNumber = 0;

        CancellationTokenSource? _cts;
        Task? _rxTask;
        GrpcSendQueue _sendQueue;
        private Grpc.Core.AsyncDuplexStreamingCall<StreamRequest, StreamResponse>? _call;
        volatile bool _reconnecting;
        int _reconnectAttempt;
        int _authenticationRecoveryAttempted;
        bool _isNotifyDialogVisible = false;

        // Stateful Process
        int isSpeechDropCount;
        private bool isSpeechActive;
        private bool micTraceStartLogged;
        private bool micTraceFirstDataLogged;

        long _perfMicCallbacks;
        long _perfSystemCallbacks;
        long _perfMixedChunks;
        long _perfAudioEnqueued;
        long _perfAudioDropped;
        long _perfAudioWrites;
        long _perfConfigWrites;
        long _perfResponses;
        long _perfInterimResponses;
        long _perfFinalResponses;
        long _perfSlowWrites;
        long _perfSlowResponseProcesses;
        long _perfSlowVad;
        long _perfSlowMixTicks;
        long _perfMaxWriteMs;
        long _perfMaxResponseProcessMs;
        long _perfMaxResponseGapMs;
        int _mixClippedSamplesSinceLastDebug;
        int _mixMaximumUnclampedMagnitudeSinceLastDebug;
        long _mixLastClipDebugTimestamp;
        long _perfMaxSendQueueCount;
        long _perfLastResponseTimestamp;
        long _perfLastQueueDropLogTimestamp;
        long _perfLastAudioEnqueueTimestamp;
        long _perfLastDriftDetailTimestamp;
        long _perfLastMicIndicatorTimestamp;
        long _systemMixResamplerReadCount;
        long _systemMixResamplerOutputBytes;
        long _systemMixResamplerTotalTicks;
        long _systemMixResamplerMaximumTicks;
        long _systemMixResamplerOver10MsCount;
        long _aecRenderResamplerReadCount;
        long _aecRenderResamplerOutputBytes;
        long _aecRenderResamplerTotalTicks;
        long _aecRenderResamplerMaximumTicks;
        long _aecRenderResamplerOver10MsCount;
        long _systemResamplerLastDiagnosticTimestamp;
        long _systemResamplerInputMaximumBufferedBytes;
        long _systemResamplerInputOverflowRiskCount;
        bool _perfLastResultIsFinal;
        int _perfLastResultOffsetMs;
        int _perfLastResultDurationMs;
        int _perfLastResultTranscriptLength;
        private HearingAidProtectionMatch? hearingAidProtectionMatch;
        private int hearingAidProtectionSessionId;
        private int grpcSessionGeneration;
        private ServiceResponseMonitor.RecognitionSession? responseMonitor;

        internal volatile bool IsMicrophoneInputMeterEnabled;
        long microphoneInputLevelTimestamp;
        private volatile bool mixerPcmReady;
        internal volatile string? MixerLastError;
        RecordingSetting? speechSeparationOwner;
        UserInfo? speechSeparationUser;
        SpeechSeparationSettings? pendingSpeechSeparation;
        bool speechSeparationUtteranceActive;
        long lastSpeechSeparationVoiceFrame;
        long writtenSpeechSeparationVoiceFrame;
        long writtenSpeechSeparationVoiceStart;
        long linkedSpeechSeparationAudioEnd;
        int speechSeparationExtraSilenceBytes;
        const int SpeechSeparationExtraSilenceLimit = 51200;

        /// <summary>
        /// Runs on the microphone capture thread and only hands the block to the conversion
        /// workers. The finally block times every call, including early returns and failures,
        /// against PERF_SLOW_AUDIO_CALLBACK_MS.
        /// </summary>
        private void OnRecordDataAvailable(int generation, object? sender, WaveInEventArgs e)
        {
            long startTimestamp = Stopwatch.GetTimestamp();
            try
            {
                // A block from a session of an earlier generation is discarded without counting
                // it.
                if (!IsCurrentAudioPipelineGeneration(generation))
                {
                    return;
                }

                if (e.BytesRecorded <= 0)
                {
                    return;
                }

                Interlocked.Increment(ref _perfMicCallbacks);
                if (!micTraceFirstDataLogged)
                {
                    micTraceFirstDataLogged = true;
                }
                // Conversion and resampling happen in the worker rather than here, which keeps the
                // device callback short. The TryEnqueueMic result is not checked.
                audioConvertWorkers.TryEnqueueMic(e);
            }
            catch (MmException mmEx)
            {
                // A driver error shuts recognition down and informs the user, unlike a stopped
                // event, which schedules a restart instead.
                TurnOff();
                ClsLog.Error(mmEx);
                NotifyUser(Resources.MicrophoneErrorMessage);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
            finally
            {
                long elapsedMilliseconds = ElapsedMilliseconds(startTimestamp);
                if (elapsedMilliseconds >= PERF_SLOW_AUDIO_CALLBACK_MS)
                {
                    LogRecognitionPerfWarn($"YYAPIsPerf[SlowAudioCallback] source=mic bytes={e.BytesRecorded} elapsedMs={elapsedMilliseconds}");
                }
            }
        }

        /// <summary>
        /// Computes the block's peak absolute sample and drives the mic indicator from it. The
        /// return value tells whether the meter value was at or above zero before clamping.
        /// </summary>
        private bool SetVolumeLevel(byte[] buffer)
        {
            double max = 0;
            for (int i = 0; i < buffer.Length; i += BYTES_PER_SAMPLE)
            {
                max = Math.Max(max, Math.Abs((int)BitConverter.ToInt16(buffer, i)));
            }

            // Meter scale 30 × log10(peak / 32768) + 100. For example, peak 32768 gives 100 and
            // peak 3277 gives 30 × (−1) + 100 = 70. Below a peak of about 15 the value turns
            // negative and is clamped to 0. A silent block gives log10(0) = −∞ and is clamped as
            // well.
            double db = 30 * Math.Log10(max / 32768) + 100;
            // Plain dBFS, passed on separately; peak 3277 gives −20. It is set to −∞ explicitly
            // for a silent block.
            double audioDecibels = max <= 0 ? double.NegativeInfinity : 20 * Math.Log10(max / 32768);

            bool shouldSend = db >= 0;
            if (!shouldSend)
                db = 0;

            // Compresses the 0–100 meter into 0.4–1.0, so 70 becomes 70 / 100 × 0.6 + 0.4 = 0.82,
            // and silence still shows 0.4.
            DisplayMicIndicator(db / 100 * 0.6 + 0.4, audioDecibels);
            return shouldSend;
        }

        /// <summary>
        /// Prefers the shared audio-event speech gate when it is enabled and its decision is under
        /// 2 seconds old. Otherwise it runs the local WebRTC VAD over the buffer. Both paths go
        /// through ApplySpeechDropSmoothing, so they share the same hangover state.
        /// </summary>
        private bool GetVAD(byte[] buffer)
        {
            try
            {
                bool useSharedSpeechGate = ShouldUseSharedAudioEventRecognition;
                AudioEventRecognitionService.SpeechGateSnapshot? speechGate = useSharedSpeechGate
                    ? AudioEventRecognitionService.Instance.GetLatestSpeechGate()
                    : null;

                // A stale or undecided shared gate falls through to the local VAD instead of being
                // trusted.
                if (useSharedSpeechGate &&
                    speechGate!.HasDecision &&
                    DateTime.UtcNow - speechGate.UpdatedAtUtc < TimeSpan.FromSeconds(2))
                {
                    return ApplySpeechDropSmoothing(speechGate.IsSpeechLike);
                }

                // Without an initialized VAD, every block counts as speech and smoothing is
                // skipped, so no audio is withheld.
                if (vad is null)
                {
                    ClsLog.Warn("SpeechToTextRENLANOR.GetVAD() skipped because VAD is not initialized.");
                    return true;
                }

                // A null or empty buffer reports no speech without touching the smoothing state.
                if (buffer == null || buffer.Length == 0)
                    return false;

                return ApplySpeechDropSmoothing(vadFrameScanner.HasSpeech(buffer, vad));
            }
            catch (Exception ex)
            {
                // Any failure reports no speech and leaves the smoothing state as it was.
                ClsLog.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// Hangover smoothing: one speech decision turns the state on at once, but it turns off
        /// only after isSpeechDropLength consecutive non-speech decisions. With a length of 3, the
        /// sequence speech, off, off, off returns true, true, true, false.
        /// </summary>
        private bool ApplySpeechDropSmoothing(bool isSpeech)
        {
            if (isSpeech)
            {
                isSpeechDropCount = 0;
                isSpeechActive = true;
            }
            else if (isSpeechActive)
            {
                isSpeechDropCount++;
                if (isSpeechDropCount >= isSpeechDropLength)
                {
                    isSpeechDropCount = 0;
                    isSpeechActive = false;
                }
            }

            return isSpeechActive;
        }

        /// <summary>
        /// Priority order for the mode: mic off, then not connected, then the VAD status, and
        /// finally plain audio activity. The voice flag is true only for VoiceActive.
        /// </summary>
        private void DisplayMicIndicator(double scale, double dbfs = double.NegativeInfinity)
        {
            var mode = isMicOff ? RecognitionMicIndicatorMode.MicOff
                : !_grpcConnected ? RecognitionMicIndicatorMode.NotReady
                : vadStatus == (int)VAD_STATUS.REMARK_ON ? RecognitionMicIndicatorMode.RemarkOn
                : vadStatus == (int)VAD_STATUS.VAD_ON ? RecognitionMicIndicatorMode.VoiceActive
                : RecognitionMicIndicatorMode.Idle;
            MicIndicatorHandler?.Invoke(new RecognitionMicIndicatorState(scale, mode == RecognitionMicIndicatorMode.VoiceActive, mode, dbfs));
        }

        /// <summary>
        /// A thrown start and a missing device both leave micCaptureSession null. Either way the
        /// failure becomes a retry through RequestMicCaptureRestart instead of an error to the
        /// caller.
        /// </summary>
        private void StartMicRecordWithRecovery(int generation)
        {
            try
            {
                StartMicRecord(generation);
            }
            catch (Exception ex)
            {
                // Releases any partly built session and conversion state before the retry.
                StopMicCapture();
                ClsLog.Warn($"Microphone initialization will retry: {ex}");
            }

            if (micCaptureSession == null)
            {
                RequestMicCaptureRestart(generation);
            }
        }

        /// <summary>
        /// Order matters here: resolve the device, match hearing-aid protection, create the session
        /// with generation-bound handlers, install the conversion pipeline, and only then start
        /// capture. Errors are logged and rethrown for StartMicRecordWithRecovery to turn into a
        /// retry.
        /// </summary>
        private void StartMicRecord(int generation)
        {
            try
            {
                CaptureDeviceResolution resolution = AudioDeviceResolver.ResolveCaptureDevice(RecognitionSetting.Id, RecognitionSetting.MicName);
                MMDevice? target = resolution.SelectedDevice;
                // With no capture device, no session is created, so the caller sees null and
                // schedules a restart.
                if (target is null)
                {
                    return;
                }
                // The match also steers StartSystemOutRecordCore's choice of loopback render
                // device and the render rechecks scheduled below.
                hearingAidProtectionMatch = HearingAidProtection.TryMatchTargetHearingAid(target);
                if (hearingAidProtectionMatch!.IsTargetDevice)
                {
                    HearingAidProtectionLog.Write(
                        "mic-start-detect",
                        HearingAidProtection.BuildProtectionSnapshot(
                            hearingAidProtectionMatch,
                            RecognitionSetting.Id,
                            RecognitionSetting.MicName,
                            RecognitionSetting.SystemOutId,
                            RecognitionSetting.SystemOutName,
                            hearingAidPreferredRenderDeviceId,
                            hearingAidCurrentLoopbackRenderDeviceId));
                }

                // Both handlers close over generation, so their events are dropped after a
                // pipeline rebuild.
                micCaptureSession = WasapiCaptureSession.CreateMicrophone(
                    target,
                    (sender, args) => OnRecordDataAvailable(generation, sender, args),
                    (sender, args) => WaveIn_RecordingStopped(generation, sender, args));

                StartMicCaptureRawDiagnostic(micCaptureSession.WaveFormat);
                recorderWaveFormat = AudioCapturePipelineFactory.CreateRecognitionFormat();
                WaveFormat micProcessingFormat = GetMicProcessingFormat();
                AudioCapturePipeline micPipeline = AudioCapturePipelineFactory.Create(
                    micCaptureSession.WaveFormat,
                    micProcessingFormat,
                    RESAMPLER_BUFFER_MILLISECONDS,
                    MIC_RESAMPLER_QUALITY,
                    AudioResamplerBackend.MediaFoundation);
                // Buffer, resampler and multiplier are swapped under the lock that the conversion
                // path uses, so a worker never pairs the old resampler with the new buffer.
                // micByteBuffer is dropped along with the old pipeline.
                lock (micAudioConversionSyncRoot)
                {
                    micByteBuffer = null;
                    micBufferSteamer = micPipeline.Buffer;
                    micResampler = micPipeline.Resampler;
                    micMultiplier = micPipeline.OutputByteMultiplier;
                }
                // Capture starts only after the pipeline is installed, so the first callback
                // already finds it.
                micCaptureSession.Start();
                if (enableBluetoothMicWarmup)
                {
                    BluetoothMicWarmup.TryStart(
                        target,
                        RecognitionSetting.SystemOutId,
                        _ => { });
                }
                // Two delayed render rechecks, at 500 ms and 2000 ms, are tied to the current
                // protection session id and generation.
                if (hearingAidProtectionMatch.IsTargetDevice)
                {
                    int sessionId = Volatile.Read(ref hearingAidProtectionSessionId);
                    ScheduleHearingAidRenderRecheck(sessionId, generation, 500, "post-mic-start-500ms");
                    ScheduleHearingAidRenderRecheck(sessionId, generation, 2000, "post-mic-start-2000ms");
                }
                if (!micTraceStartLogged)
                {
                    micTraceStartLogged = true;
                }
            }
            catch (MmException mmEx)
            {
                ClsLog.Error(mmEx);
                throw;
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                throw;
            }
        }

        /// <summary>
        /// Initial start path: a driver failure here notifies the user. Restarts call the core with
        /// notifyFailure false instead.
        /// </summary>
        private void StartSystemOutRecord(bool withMic, int generation)
        {
            StartSystemOutRecordCore(withMic, generation, true);
        }

        /// <summary>
        /// Resolves the render device to loop back and builds a mix pipeline plus an optional AEC
        /// reference pipeline from its format. It then swaps them in under
        /// systemAudioConversionSyncRoot and starts capture. Every failure path clears partial
        /// state and requests another restart.
        /// </summary>
        private void StartSystemOutRecordCore(bool withMic, int generation, bool notifyFailure)
        {
            // Set before anything can fail, so a restart requested by a failure below only
            // proceeds when system output is enabled.
            systemCaptureExpected = RecognitionSetting.IsSystemOutEnable;
            try
            {
                // Drops loopback audio left queued from an earlier session.
                lock (lockBuffer)
                {
                    systemOutBuffer.Clear();
                }

                systemCaptureWithMic = withMic;
                MMDevice? targetRender;
                // When the mic is a protected hearing aid, the protection resolver picks the
                // loopback device from the configured output and the currently looped device.
                // Otherwise the configured output ID is resolved directly.
                if (hearingAidProtectionMatch?.IsTargetDevice == true)
                {
                    HearingAidRenderResolution hearingAidRender = HearingAidProtection.ResolvePreferredRenderDevice(
                        hearingAidProtectionMatch,
                        RecognitionSetting.SystemOutId,
                        hearingAidCurrentLoopbackRenderDeviceId);
                    targetRender = hearingAidRender.SelectedDevice;
                    // Keeps the previous preferred ID when the resolver selected nothing.
                    hearingAidPreferredRenderDeviceId = hearingAidRender.SelectedDevice?.ID ?? hearingAidPreferredRenderDeviceId;
                    HearingAidProtectionLog.Write(
                        "system-loopback-resolve",
                        $"selected='{HearingAidProtection.DescribeEndpoint(targetRender)}' reason='{hearingAidRender.SelectedReason ?? string.Empty}' configuredActive={hearingAidRender.ConfiguredRenderDeviceIsActive} defaultRenderId='{hearingAidRender.DefaultRenderDeviceId}' sameContainer=[{hearingAidRender.SameContainerRenderSummary}] activeRender=[{hearingAidRender.ActiveRenderSummary}]");
                }
                else
                {
                    targetRender = AudioDeviceResolver.ResolveRenderDevice(RecognitionSetting.SystemOutId);
                }

                // With no render device nothing is started, and a restart is scheduled instead.
                if (targetRender is null)
                {
                    if (hearingAidProtectionMatch?.IsTargetDevice == true)
                    {
                        HearingAidProtectionLog.Write(
                            "system-loopback-resolve-null",
                            HearingAidProtection.BuildProtectionSnapshot(
                                hearingAidProtectionMatch,
                                RecognitionSetting.Id,
                                RecognitionSetting.MicName,
                                RecognitionSetting.SystemOutId,
                                RecognitionSetting.SystemOutName,
                                hearingAidPreferredRenderDeviceId,
                                hearingAidCurrentLoopbackRenderDeviceId));
                    }
                    RequestSystemLoopbackRestart("system-device-unavailable");
                    return;
                }

                // withMic selects which receive handler gets the data. Both handlers are bound to
                // generation.
                EventHandler<WaveInEventArgs> outDataAvailableHandler = withMic
                    ? new EventHandler<WaveInEventArgs>((sender, args) => OnRecordDataAvailableSecond(generation, sender, args))
                    : new EventHandler<WaveInEventArgs>((sender, args) => OnRecordDataAvailableSystemOutOnly(generation, sender, args));
                systemCaptureWithMic = withMic;
                systemCaptureSession = WasapiCaptureSession.CreateLoopback(
                    targetRender,
                    CAPTURE_BUFFER_MILLISECONDS,
                    outDataAvailableHandler,
                    (sender, args) => WaveInSecond_RecordingStopped(generation, sender, args));
                StartSystemLoopbackRawDiagnostic(systemCaptureSession.WaveFormat);
                recorderWaveFormat = AudioCapturePipelineFactory.CreateRecognitionFormat();
                // The mix pipeline converts loopback audio to the recognition format. The
                // reference pipeline, built only when aecEnabled is set, converts the same audio
                // to 16 kHz 16-bit mono using the MediaFoundation backend.
                AudioCapturePipeline systemPipeline = AudioCapturePipelineFactory.Create(
                    systemCaptureSession.WaveFormat,
                    recorderWaveFormat,
                    RESAMPLER_BUFFER_MILLISECONDS,
                    SYSTEM_MIX_RESAMPLER_QUALITY,
                    SYSTEM_MIX_RESAMPLER_BACKEND);
                AudioCapturePipeline? referencePipeline = null;
                if (aecEnabled)
                {
                    referencePipeline = AudioCapturePipelineFactory.Create(
                        systemCaptureSession.WaveFormat,
                        new WaveFormat(AEC_SAMPLE_RATE, 16, 1),
                        RESAMPLER_BUFFER_MILLISECONDS,
                        AEC_RENDER_RESAMPLER_QUALITY,
                        AudioResamplerBackend.MediaFoundation);
                }
                // All four fields change together. The reference fields become null when AEC is
                // off, and the scratch buffers are dropped with the old pipelines.
                lock (systemAudioConversionSyncRoot)
                {
                    bufferSteamer = systemPipeline.Buffer;
                    resampler = systemPipeline.Resampler;
                    aecSystemBufferSteamer = referencePipeline?.Buffer;
                    aecSystemResampler = referencePipeline?.Resampler;
                    byteBuffer = null;
                    aecSystemByteBuffer = null;
                }
                // Marked as expected just before Start, so a stop event from the new session leads
                // to a restart.
                systemCaptureExpected = true;
                systemCaptureSession.Start();
                // Recorded only after a successful Start. The next hearing-aid resolve uses it as
                // the currently looped device.
                hearingAidCurrentLoopbackRenderDeviceId = targetRender.ID;
                if (hearingAidProtectionMatch?.IsTargetDevice == true)
                {
                    HearingAidProtectionLog.Write(
                        "system-loopback-started",
                        $"withMic={withMic} loopbackRender='{HearingAidProtection.DescribeEndpoint(targetRender)}'");
                }
            }
            catch (MmException mmEx)
            {
                // Failure clears partial state and always requests a restart. The user is notified
                // only for driver errors, and only when notifyFailure is set.
                ClearSystemCaptureState();
                ClsLog.Error(mmEx);
                if (notifyFailure)
                {
                    NotifyUser(Resources.MicrophoneErrorMessage);
                }
                if (hearingAidProtectionMatch?.IsTargetDevice == true)
                {
                    HearingAidProtectionLog.WriteException("system-loopback-start-failed", mmEx, "StartSystemOutRecord");
                }
                RequestSystemLoopbackRestart("system-loopback-start-failed");
            }
            catch (Exception ex)
            {
                ClearSystemCaptureState();
                ClsLog.Error(ex);
                if (hearingAidProtectionMatch?.IsTargetDevice == true)
                {
                    HearingAidProtectionLog.WriteException("system-loopback-start-failed", ex, "StartSystemOutRecord");
                }
                RequestSystemLoopbackRestart("system-loopback-start-failed");
            }
        }

        /// <summary>
        /// Ignores stops from stale generations and from any session other than the current one,
        /// such as the one StopMicCapture has already detached. Any other stop, with or without an
        /// exception, requests a restart.
        /// </summary>
        private void WaveIn_RecordingStopped(int generation, object? sender, StoppedEventArgs e)
        {
            if (!IsCurrentAudioPipelineGeneration(generation))
            {
                return;
            }
            WasapiCaptureSession? session = micCaptureSession;
            if (session is null || !session.HandlesSender(sender))
            {
                return;
            }
            if (e.Exception is not null)
            {
                ClsLog.Warn($"Microphone capture stopped: {e.Exception}");
            }

            RequestMicCaptureRestart(generation);
        }

        /// <summary>
        /// Uses the same filtering as the microphone stop handler. Every remaining stop requests a
        /// loopback restart, which RequestSystemLoopbackRestart skips when capture is no longer
        /// expected.
        /// </summary>
        private void WaveInSecond_RecordingStopped(int generation, object? sender, StoppedEventArgs e)
        {
            if (!IsCurrentAudioPipelineGeneration(generation))
            {
                return;
            }
            WasapiCaptureSession? session = systemCaptureSession;
            if (session is null || !session.HandlesSender(sender))
            {
                return;
            }
            if (hearingAidProtectionMatch?.IsTargetDevice == true)
            {
                HearingAidProtectionLog.Write(
                    "system-loopback-stopped",
                    $"exception='{e.Exception?.Message ?? string.Empty}' currentLoopbackRenderId='{hearingAidCurrentLoopbackRenderDeviceId}'");
            }

            RequestSystemLoopbackRestart("recording-stopped");
        }


        /// <summary>
        /// Clearing systemCaptureExpected first makes the stop event and any pending recovery
        /// predicate treat this as intentional. Nulling the field before Stop makes
        /// WaveInSecond_RecordingStopped ignore this session's stop event.
        /// </summary>
        private void StopSystemLoopbackCapture()
        {
            systemCaptureExpected = false;
            pcConnectionPrioritySession.Stop(ClsLog.Error);
            WasapiCaptureSession? session = systemCaptureSession;
            systemCaptureSession = null;
            session?.Stop();
            session?.Dispose();
            ClearSystemConversionState();
            lock (lockBuffer)
            {
                systemOutBuffer.Clear();
            }
        }

        /// <summary>
        /// The field is nulled before Stop for the same reason as in StopSystemLoopbackCapture. The
        /// finally block disposes the session and clears buffers even when Stop throws.
        /// </summary>
        private void StopMicCapture()
        {
            WasapiCaptureSession? session = micCaptureSession;
            micCaptureSession = null;
            try
            {
                session?.Stop();
            }
            finally
            {
                session?.Dispose();
                ClearMicConversionState();
                lock (lockBuffer)
                {
                    micInputBuffer.Clear();
                }
            }
        }

        private void RequestSystemLoopbackRestartForAecReferenceGap(int missingMilliseconds)
        {
            RequestSystemLoopbackRestart($"aec-reference-gap-{missingMilliseconds}ms");
        }

        /// <summary>
        /// AEC-gap restarts that follow an earlier restart wait for the rest of a 30 s cooldown: 30
        /// minus the seconds since the last restart, floored at 0. For example, a restart 12 s ago
        /// gives an 18 s delay, and one 45 s ago gives none. All other reasons, and the first
        /// restart, start at once.
        /// </summary>
        private void RequestSystemLoopbackRestart(string reason)
        {
            if (!systemCaptureExpected)
            {
                return;
            }

            long timestamp = Stopwatch.GetTimestamp();
            long lastRestartTimestamp = Interlocked.Read(ref systemCaptureLastRestartTimestamp);
            TimeSpan initialDelay = reason.StartsWith("aec-reference-gap-", StringComparison.Ordinal) &&
                                    lastRestartTimestamp != 0
                ? TimeSpan.FromSeconds(Math.Max(
                    0,
                    AEC_REFERENCE_GAP_RESTART_COOLDOWN_SECONDS -
                    (double)(timestamp - lastRestartTimestamp) / Stopwatch.Frequency))
                : TimeSpan.Zero;

            // The generation is captured now, so recovery gives up if the pipeline is rebuilt or
            // system capture stops being expected before it runs.
            int generation = Volatile.Read(ref audioPipelineGeneration);
            systemCaptureRecovery.Request(
                () => RestartSystemLoopbackCapture(reason, generation),
                () => IsCurrentAudioPipelineGeneration(generation) && systemCaptureExpected,
                ClsLog.Error,
                initialDelay);
        }

        /// <summary>
        /// Returns true when nothing more is needed: the generation is stale, capture is no longer
        /// wanted, or a new session exists. Returns false when the start left no session or an
        /// exception occurred. The lock serializes this with other audio lifecycle changes.
        /// </summary>
        private bool RestartSystemLoopbackCapture(string reason, int expectedGeneration)
        {
            try
            {
                lock (audioLifecycleSyncRoot)
                {
                    if (!IsCurrentAudioPipelineGeneration(expectedGeneration))
                    {
                        return true;
                    }

                    WasapiCaptureSession? session = systemCaptureSession;
                    systemCaptureSession = null;
                    try
                    {
                        session?.Stop();
                    }
                    finally
                    {
                        session?.Dispose();
                        ClearSystemConversionState();
                    }
                    // The old session is torn down in every case, but a new one starts only if the
                    // restart is still wanted after teardown.
                    if (!systemCaptureExpected || !IsCurrentAudioPipelineGeneration(expectedGeneration))
                    {
                        return true;
                    }

                    // The timestamp is set before the start attempt, so the AEC-gap cooldown runs
                    // from attempts whether or not they succeed.
                    Interlocked.Exchange(ref systemCaptureLastRestartTimestamp, Stopwatch.GetTimestamp());
                    // Resets the echo-cancellation pipeline before a new reference stream begins.
                    aecPipeline?.Reset();
                    // With notifyFailure false, retries never show the microphone error again.
                    // Failures inside still request a further restart.
                    StartSystemOutRecordCore(systemCaptureWithMic, expectedGeneration, false);
                    return systemCaptureSession != null;
                }
            }
            catch (Exception ex)
            {
                ClsLog.Warn($"AEC system loopback restart failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Microphone retries start with no delay. They are abandoned once the generation changes
        /// or the microphone is disabled in the settings.
        /// </summary>
        private void RequestMicCaptureRestart(int generation)
        {
            micCaptureRecovery.Request(
                () => RestartMicCapture(generation),
                () => IsCurrentAudioPipelineGeneration(generation) && RecognitionSetting.IsMicEnable,
                ClsLog.Error);
        }
    }
}
