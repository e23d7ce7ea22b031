/*
 * Runs one streaming recognition session over a gRPC call and the audio that feeds it.
 * createConnectGrpc first tears down any earlier stream, then opens the channel and call, starts a
 * bounded send queue that serialises writes to the request stream, and starts a response loop.
 * Writes are tagged with the session generation at queue time, so a write left over from an older
 * stream is skipped. In mixer mode, StartExternalPcm connects and starts the mixing loop, and
 * FeedExternalPcm then pushes PCM into the microphone queue. lockBuffer guards the audio queues
 * and _audioLock guards the sent-audio history; performance counters use Interlocked, reset on
 * each connect, and LogRecognitionPerfSummary dumps them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Google.Protobuf;
using Grpc.Core;
using Grpc.Net.Client;
using NAudio;
using NAudio.Wave;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using WebRtcVadSharp;
using Obnoza;
using ZalreLia.Audio.Buffers;
using ZalreLia.Audio.Capture;
using ZalreLia.Audio.Mixer;
using ZalreLia.Audio.Processing;
using ZalreLia.Audio.Settings;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Network.Diagnostics;
using ZalreLia.Services.Networking;
using ZalreLia.Speech.Results;
using ZalreLia.Speech.Streaming;
using ZalreLia.Speech.Text;
using static Grpc.Core.Metadata;

namespace ZalreLia.Speech.RenlaNorRecognition;

internal partial class SpeechToTextRENLANOR : IDisposable
    {
        /// <summary>
        /// Chains to the full constructor with no recording setting, shared audio-event recognition
        /// and Bluetooth warm-up both on, a software gain of 3 (still clamped there), and the
        /// VeryAggressive fallback VAD mode.
        /// </summary>
        public SpeechToTextRENLANOR()
            : this((RecordingSetting)null, true, true, 3d, OperatingMode.VeryAggressive)
        {
        }

        /// <summary>
        /// Held for the whole of StartExternalPcm, so two mixer starts cannot interleave their
        /// connect and mixing-loop steps.
        /// </summary>
        private readonly object audioLifecycleSyncRoot = new();
        private readonly AudioCaptureRecoveryRunner systemCaptureRecovery = new();
        private readonly AudioCaptureRecoveryRunner micCaptureRecovery = new();
        /// <summary>
        /// Set on each connect attempt before the channel exists, so the failure log and the
        /// proxy-failure handler still receive the address when creation throws.
        /// </summary>
        private string currentGrpcUrl = string.Empty;
        private readonly PcmVadFrameScanner vadFrameScanner = new PcmVadFrameScanner();
        #region private field
        /// <summary>
        /// Protects one-time disposal without holding object monitors across
        /// blocking audio shutdown, gRPC completion, or Windows loopback restore.
        /// </summary>
        private readonly object _disposeLock = new();

        private WordDictionary wordDictionary = new WordDictionary();

        /// <summary>
        /// Byte history of sent audio. Timeline code divides its EndOffset by 32, which is 32 bytes
        /// per millisecond of 16 kHz 16-bit mono, so 5,760,000 bytes hold 180 seconds. It is read
        /// under _audioLock.
        /// </summary>
        private AudioHistoryBuffer sendedBuffer = new AudioHistoryBuffer(SAVE_BUFFER_LIMIT);
        private readonly object sentAudioTimelineLock = new();
        /// <summary>
        /// Has the same 180-second capacity as sendedBuffer but uses its own lock,
        /// sentAudioTimelineLock, rather than _audioLock.
        /// </summary>
        private readonly AudioHistoryBuffer sentAudioTimeline = new AudioHistoryBuffer(SAVE_BUFFER_LIMIT);
        private readonly object renlaNorAudioPreRollLock = new();
        /// <summary>
        /// At 32 bytes per millisecond, 16,000 bytes hold the most recent 500 ms of audio. It is
        /// guarded by renlaNorAudioPreRollLock.
        /// </summary>
        private readonly AudioHistoryBuffer renlaNorAudioPreRollBuffer = new AudioHistoryBuffer(RENLANOR_VAD_ON_AUDIO_PRE_ROLL_BYTES);
        private List<byte> escapeBuffer = new List<byte>();
        private byte[] dummyAudio = new byte[3200];
        /// <summary>
        /// Starts true and stays true until a session starts feeding audio. FeedExternalPcm drops
        /// all input while this is set.
        /// </summary>
        public bool isMicOff = true;
        private string endPoint = "api-grpc-2.speech.example";
        private string port = "443";
        private bool SslConnection = true;


        /// <summary>
        /// The argument 200 is passed through as given. createConnectGrpc resets the gate on every
        /// connect, so no state carries over from an earlier stream.
        /// </summary>
        private readonly InterimStreamingSendGate interimStreamingSendGate = new InterimStreamingSendGate(200);
        /// <summary>
        /// Chronological microphone PCM pulled by the shared paired mixer.
        /// </summary>
        private AudioByteQueue micInputBuffer = new AudioByteQueue();
        /// <summary>
        /// Shares lockBuffer with the microphone and system queues. LogRecognitionPerfSummary
        /// snapshots all three sizes together under that lock.
        /// </summary>
        private AudioByteQueue mixedProcessBuffer = new AudioByteQueue();
        private AudioByteQueue audioEventMicProcessBuffer = new AudioByteQueue();
        private AudioByteQueue audioEventSystemProcessBuffer = new AudioByteQueue();

        //시스템에서 나오는 원본 음원
        private AudioByteQueue systemOutBuffer = new AudioByteQueue();
        /// <summary>
        /// Guards micInputBuffer, systemOutBuffer and mixedProcessBuffer. FeedExternalPcm holds it
        /// across its size check and enqueue, so the two-second cap cannot be overrun by concurrent
        /// callers.
        /// </summary>
        private object lockBuffer = new object();
        private readonly object systemAudioConversionSyncRoot = new();
        private readonly object micAudioConversionSyncRoot = new();
        /// <summary>
        /// 640 bytes is one 20 ms frame at 16 kHz 16-bit mono (20 × 32 bytes), which matches the 20
        /// ms frame length configured on micPriorityVad below.
        /// </summary>
        private byte[] micFrameBuffer = new byte[MIXER_FRAME_BYTES];
        private byte[] systemFrameBuffer = new byte[MIXER_FRAME_BYTES];
        private byte[] mixedFrameBuffer = new byte[MIXER_FRAME_BYTES];

        /// <summary>
        /// 3,200 bytes is 100 ms of 16 kHz 16-bit mono, five 20 ms frames. The same size is used
        /// for the other chunk scratch buffers below.
        /// </summary>
        private byte[] mixedProcessChunkBuffer = new byte[MIXER_PROCESS_BYTES];
        private byte[] audioEventMicChunkBuffer = new byte[MIXER_PROCESS_BYTES];
        private byte[] audioEventProcessedMicChunkBuffer = new byte[MIXER_PROCESS_BYTES];
        private byte[] audioEventSystemChunkBuffer = new byte[MIXER_PROCESS_BYTES];
        private byte[] audioEventInputChunkBuffer = new byte[MIXER_PROCESS_BYTES];
        /// <summary>
        /// One 20 ms frame of zeroed PCM, which is digital silence in 16-bit signed samples.
        /// </summary>
        private readonly byte[] silentMixerFrame = new byte[MIXER_FRAME_BYTES];
        /// <summary>
        /// The frame length and sample rate must agree with the 640-byte, 16 kHz frames handed to
        /// this detector.
        /// </summary>
        private readonly WebRtcVad micPriorityVad = new WebRtcVad
        {
            OperatingMode = OperatingMode.VeryAggressive,
            FrameLength = FrameLength.Is20ms,
            SampleRate = SampleRate.Is16kHz
        };

        private double _currentMicMixGain = 1.0;
        private double _currentSystemMixGain = 1.0;
        private float micMultiplier = 1f;

        // 자동 게인 현재값 관리
        private double autoGain = 1.0;

        /// <summary>
        /// Only its count is used here: createConnectGrpc copies labelMap.Count() into labelNumber
        /// on every connect, so changes made between connects take effect on the next stream.
        /// </summary>
        public IDictionary<string, string> labelMap = new Dictionary<string, string>();
        private readonly object _grpcStateLock = new();
        /// <summary>
        /// A semaphore with one slot, so only one holder at a time. Unlike the monitor locks beside
        /// it, it can be awaited.
        /// </summary>
        private readonly SemaphoreSlim _grpcStopLock = new(1, 1);
        private readonly object _audioLock = new();
        private readonly object _notifyLock = new();
        private readonly AudioMixerLoopRunner mixerLoopRunner = new();
        private readonly AudioConvertWorkerSet audioConvertWorkers = new();
        private readonly PcConnectionPrioritySession pcConnectionPrioritySession = new();

        /// <summary>
        /// The value 5 is used as is.
        /// </summary>
        private int isSpeechDropLength = VAD_CONSECUTIVE_OFF_CHUNK_COUNT_BEFORE_STOP;

        private string _perfLastResultId = string.Empty;
        private readonly object hearingAidProtectionSyncRoot = new();
        private string hearingAidPreferredRenderDeviceId = string.Empty;
        private string hearingAidCurrentLoopbackRenderDeviceId = string.Empty;

        /// <summary>
        /// Holds "none" until the first connect. Each createConnectGrpc call then replaces it with
        /// a fresh GUID, so the ConnectStart and ConnectFailed log lines of one attempt share an
        /// identifier.
        /// </summary>
        private string grpcAuthenticationAttempt = "none";

        /// <summary>
        /// Reset to "metadata=not-created" at the start of each attempt, then appended to the
        /// ConnectFailed log line, so a failure never reports details from an earlier attempt.
        /// </summary>
        private string grpcAuthenticationDiagnostics = "metadata=not-created";
        /// <summary>
        /// Negative infinity means no level has been measured. The MicrophoneInputDbfs getter also
        /// returns that value when the last reading is stale.
        /// </summary>
        private double microphoneInputDbfs = double.NegativeInfinity;
        private readonly InterimRecognitionTextCache interimTextCache = new();
        private readonly object streamingDisplayIdLock = new();
        private string activeStreamingDisplayId = string.Empty;
        private string activeStreamingRecognitionResultId = string.Empty;
        /// <summary>
        /// Keys are compared ordinally, so result IDs that differ only in case or culture rules map
        /// to different display IDs.
        /// </summary>
        private readonly Dictionary<string, string> streamingDisplayIdByRecognitionResultId = new(StringComparer.Ordinal);
        private readonly object speechSeparationLock = new();
        #endregion

        /// <summary>
        /// Only stores settings and flags. No audio device, channel or connection is opened until a
        /// start or connect method runs.
        /// </summary>
        internal SpeechToTextRENLANOR(
            RecordingSetting recordingSetting,
            bool useSharedAudioEventRecognition,
            bool enableBluetoothMicWarmup,
            double microphoneSoftwareGain = 3d,
            OperatingMode fallbackVadMode = OperatingMode.VeryAggressive)
        {
            sessionRecordingSetting = recordingSetting;
            this.useSharedAudioEventRecognition = useSharedAudioEventRecognition;
            this.enableBluetoothMicWarmup = enableBluetoothMicWarmup;
            this.fallbackVadMode = fallbackVadMode;
            // Clamped by MicrophoneSoftwareGainPolicy before the first use, so the constructor and
            // SetMicrophoneSoftwareGain apply the same bounds.
            autoGain = MicrophoneSoftwareGainPolicy.Clamp(microphoneSoftwareGain);
            mIsDisposed = false;
        }

        public void SetMicrophoneSoftwareGain(double gain)
        {
            // Clamped like the constructor value. Volatile.Write makes the new gain visible to
            // audio threads that read autoGain without taking a lock.
            Volatile.Write(ref autoGain, MicrophoneSoftwareGainPolicy.Clamp(gain));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The lock only guards the flip of mIsDisposed, so a second call returns at once. The
        /// blocking shutdown steps run after the lock is released, each in its own try, so one
        /// failing step does not skip the rest.
        /// </summary>
        private void Dispose(bool disposing)
        {
            lock (_disposeLock)
            {
                if (mIsDisposed)
                {
                    return;
                }
                mIsDisposed = true;
            }

            // Suspension is set and reconnects are cancelled before anything is torn down, so the
            // response loop and reconnect logic stop reacting while the resources below are
            // released.
            recognitionSuspend = true;
            CancelReconnect();
            // On the finalizer path only the mixing loop is stopped. Recording, the gRPC stream
            // and the word dictionary are released only through Dispose().
            if (!disposing)
            {
                try
                {
                    StopMixingLoop();
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
                return;
            }

            try
            {
                // Recording stops before the gRPC stream is closed, so capture stops producing
                // audio for a call that is about to end.
                AudioRecordStop();
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
            try
            {
                GracefulStopAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
            try
            {
                wordDictionary?.Dispose();
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }


        #region gRPC config & send
        /// <summary>
        /// Returns false without queuing when there is no live call or send queue, or when
        /// IsSpeechOutputActiveHandler reports active output. When the queue rejects the item, the
        /// drop is counted in _perfAudioDropped and logged with the queue length seen before the
        /// add.
        /// </summary>
        private bool TryQueueStreamingConfig(StreamingConfig config, bool restartsAudioOrigin)
        {
            // Captured when the item is queued. If a reconnect increments grpcSessionGeneration
            // before the writer runs, the lambda returns without writing, so a config never
            // reaches a newer stream.
            int generation = Volatile.Read(ref grpcSessionGeneration);
            var queue = _sendQueue;
            if (_call is null || queue == null || IsSpeechOutputActiveHandler?.Invoke() == true)
            {
                return false;
            }

            // The length is read before TryAdd and reused in both the slow-write and the drop log,
            // so both lines report the backlog this config joined.
            int queueCount = queue.Count;
            UpdateMax(ref _perfMaxSendQueueCount, queueCount);
            var enqueueTimestamp = Stopwatch.GetTimestamp();
            bool queued = queue.TryAdd(async writer =>
            {
                if (generation != Volatile.Read(ref grpcSessionGeneration))
                {
                    return;
                }

                long waitMs = ElapsedMilliseconds(enqueueTimestamp);
                var writeStart = Stopwatch.GetTimestamp();
                // The engine restart is recorded with the captured generation, just before the
                // config goes onto the wire, and only when the config was not skipped as stale.
                if (restartsAudioOrigin)
                {
                    RecordGrpcEngineRestart(generation);
                }

                await writer.WriteAsync(new StreamRequest
                {
                    StreamingConfig = config
                }).ConfigureAwait(false);

                long writeMs = ElapsedMilliseconds(writeStart);
                Interlocked.Increment(ref _perfConfigWrites);
                UpdateMax(ref _perfMaxWriteMs, writeMs);
                // Writes taking 200 ms or more count as slow. For example, a 250 ms write raises
                // _perfSlowWrites and logs both the queue wait and the write time.
                if (writeMs >= PERF_SLOW_WRITE_MS)
                {
                    Interlocked.Increment(ref _perfSlowWrites);
                    LogRecognitionPerfWarn(GrpcStreamingLogMessages.SlowConfigWrite(
                        waitMs,
                        writeMs,
                        queueCount));
                }
            });
            if (!queued)
            {
                Interlocked.Increment(ref _perfAudioDropped);
                LogRecognitionPerfWarn(GrpcStreamingLogMessages.ConfigQueueDrop(queueCount));
            }
            return queued;
        }
        /// <summary>
        /// ///*** GRPC 와에 연결을 수립한다
        /// </summary>
        public bool createConnectGrpc(
            bool resetReconnectAttempt = true,
            bool notifyUserOnFailure = true,
            CancellationToken cancellationToken = default)
        {
            // Returns false without throwing when the object is disposed, no user is signed in, or
            // the session is not allowed. Cancellation is the only early exit that throws.
            // resetReconnectAttempt false keeps the reconnect counter, so a retry can continue its
            // count.
            cancellationToken.ThrowIfCancellationRequested();
            if (mIsDisposed || AppContext.User is null ||
                RecognitionSessionAllowedHandler?.Invoke() == false)
            {
                return false;
            }
            if (resetReconnectAttempt)
            {
                Interlocked.Exchange(ref _reconnectAttempt, 0);
            }
            grpcAuthenticationAttempt = Guid.NewGuid().ToString("N");
            grpcAuthenticationDiagnostics =
                "metadata=not-created";
            // Cleared before connecting, because the response loop's stop check treats
            // recognitionSuspend as a stop request.
            recognitionSuspend = false;
            interimStreamingSendGate.Reset();
            interimTextCache.Invalidate();



            labelNumber = labelMap.Count();
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                // Any existing stream, call or channel is stopped synchronously first, so two
                // streams never share the send queue or the response handlers.
                if (isStreaming || _call != null || grpcChannel != null)
                {
                    GracefulStopAsync().GetAwaiter().GetResult();
                }

                responseMonitor?.Dispose();
                responseMonitor = ServiceResponseMonitor.Shared.BeginRecognition();
                // The generation of this stream is captured for the failure callback below, which
                // stops the stream through GracefulStopAsync with this number.
                int recognitionGeneration = StartNewSentAudioTimeline();

                StartRecognitionPerfDiagnostics();


                _cts = new CancellationTokenSource();

                var uri = GrpcStreamingConnectionFactory.BuildAddress(
                    SslConnection, endPoint, port);
                currentGrpcUrl = uri;

                Trace.WriteLine(string.Concat(
                    "YYAPIsAuth[ConnectStart] attempt=",
                    grpcAuthenticationAttempt,
                    " endpoint=",
                    YyApisAuthenticationDiagnostics.Endpoint(uri)));

                var recording = AppContext.Settings?.RecordingSetting;
                var user = AppContext.User;
                separationSessionSnapshot = SpeechSeparationSettings.From(
                    recording ?? RecognitionSetting);
                // The session is checked again after metadata is built, so a user or mode change
                // during that step aborts the connect before the channel opens.
                var metaData = getMetaData();
                cancellationToken.ThrowIfCancellationRequested();
                if (RecognitionSessionAllowedHandler?.Invoke() == false)
                {
                    return false;
                }

                var connection = GrpcStreamingConnectionFactory.Create(uri, metaData);
                LogRecognitionPerfInfo(
                    "YYAPIsPerf[ConnectStart] " +
                    $"address={uri} " +
                    $"lang={RecognitionSetting.Lang.GetSocketLang()} " +
                    $"translation={RecognitionSetting.IsTranslationEnable} " +
                    $"autoLang={RecognitionSetting.IsAutoLangDetect} " +
                    $"diarization={RecognitionSetting.IsDiarization} " +
                    $"mic={RecognitionSetting.IsMicEnable} " +
                    $"system={RecognitionSetting.IsSystemOutEnable}");

                grpcChannel = connection.Channel;
                dalveTecClient = connection.Client;
                _call = connection.Call;
                // The queue holds at most 128 pending writes and is the single writer to the
                // request stream. Configs and audio both go through it, so their writes never
                // overlap.
                _sendQueue = new GrpcSendQueue(capacity: 128, logError: ClsLog.Error);
                _sendQueue.Start(_call.RequestStream, _cts.Token);
                var initialConfig = BuildStreamingConfigWithPhraseList().Config;
                // A phrase-context config is queued first only when the phrase list is non-empty.
                // If the queue rejects it, the exception routes into the catch below, which tears
                // the connection down instead of streaming without the phrases.
                bool initialConfigQueued = initialConfig.PhraseContexts.Count == 0 ||
                    _sendQueue.TryAdd(async writer =>
                    {
                        await writer.WriteAsync(new StreamRequest
                        {
                            StreamingConfig = initialConfig
                        }).ConfigureAwait(false);
                    });
                if (!initialConfigQueued)
                {
                    throw new InvalidOperationException(
                        "Failed to queue the initial YYAPIs phrase context configuration.");
                }
                ObserveSpeechSeparationUpdates(recording, user);

                MixerConnectionChangedHandler?.Invoke();
                var responseToken = _cts.Token;
                // The loop ends on token cancellation or recognitionSuspend. A runtime failure is
                // reported with this stream's generation, and the stop is started on the thread
                // pool rather than awaited inside the loop's callback. A normal end is reported
                // the same way, and only while streaming, so the end that GracefulStopAsync awaits
                // after closing the request stream starts no reconnect.
                _rxTask = GrpcResponseLoop.StartAsync(_call.ResponseStream,
                    responseToken,
                    () => responseToken.IsCancellationRequested || recognitionSuspend,
                    connected => { if (!connected) _grpcConnected = false; },
                    response => HandleSpeechResponseAsync(response, recognitionGeneration, responseToken),
                    () =>
                    {
                        if (isStreaming && recognitionGeneration == Volatile.Read(ref grpcSessionGeneration)) onCompleted();
                    },
                    ex =>
                    {
                        ReportGrpcRuntimeFailure(ex, recognitionGeneration);
                        Task.Run(() => GracefulStopAsync(recognitionGeneration));
                    });

                // Set only after the queue and response loop are running, so isStreaming true
                // implies a complete session.
                isStreaming = true;
                LogRecognitionPerfInfo("YYAPIsPerf[ConnectReady] stream created.");

                return true;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                _grpcConnected = false;
                try
                {
                    GracefulStopAsync().GetAwaiter().GetResult();
                }
                catch (Exception cleanupEx)
                {
                    ClsLog.Error(cleanupEx);
                }
                throw;
            }
            catch (Exception ex)
            {
                // Cleanup, the proxy-failure handler and the user notice each run in their own
                // try, so a throwing handler cannot stop the teardown or the false result.
                _grpcConnected = false;
                LogRecognitionPerfSummary("connect-failed");
                ClsLog.Error(
                    "YYAPIsAuth[ConnectFailed] " +
                    $"attempt={grpcAuthenticationAttempt} " +
                    $"endpoint={YyApisAuthenticationDiagnostics.Endpoint(currentGrpcUrl)} " +
                    $"{grpcAuthenticationDiagnostics} " +
                    YyApisAuthenticationDiagnostics.Failure(ex));
                ClsLog.Error(ex);
                try
                {
                    GracefulStopAsync().GetAwaiter().GetResult();
                }
                catch (Exception cleanupEx)
                {
                    ClsLog.Error(cleanupEx);
                }
                try
                {
                    ProxyAuthenticationFailureHandler?.Invoke(ex, currentGrpcUrl);
                }
                catch (Exception handlerEx)
                {
                    ClsLog.Error(handlerEx);
                }
                if (notifyUserOnFailure)
                {
                    NotifyUser(CommunicationErrorMessages.BuildRenlaNorMessage(ex));
                }
                return false;
            }
        }

        internal double MicrophoneInputDbfs
        {
            get
            {
                // A zero timestamp means no reading has been taken yet.
                long updated = Interlocked.Read(ref microphoneInputLevelTimestamp);
                // Returns negative infinity when metering is off, nothing has been measured, or
                // the reading is older than 500 ms. For example, a reading taken 600 ms ago
                // reports silence rather than a stale level.
                if (!IsMicrophoneInputMeterEnabled ||
                    updated == 0 ||
                    (Stopwatch.GetTimestamp() - updated) * 1000.0 /
                    Stopwatch.Frequency > 500.0)
                {
                    return double.NegativeInfinity;
                }

                // CompareExchange with identical values is an atomic read of the double, paired
                // with the Interlocked.Exchange writes in MeasureMicrophoneInput.
                return Interlocked.CompareExchange(
                    ref microphoneInputDbfs, 0d, 0d);
            }
        }

        private void MeasureMicrophoneInput(byte[] buffer, int count)
        {
            if (!IsMicrophoneInputMeterEnabled)
            {
                return;
            }

            long now = Stopwatch.GetTimestamp();
            long last = Interlocked.Read(ref microphoneInputLevelTimestamp);
            // Measures at most once per 100 ms. A call 40 ms after the last reading returns
            // without touching either field.
            if (last != 0 &&
                (now - last) * 1000.0 / Stopwatch.Frequency <
                100.0)
            {
                return;
            }

            // The level is stored before the timestamp, so a reader that sees a fresh timestamp
            // also sees the level that goes with it.
            Interlocked.Exchange(
                ref microphoneInputDbfs,
                Pcm16InputLevel.MeasureDbfs(buffer, count));
            Interlocked.Exchange(ref microphoneInputLevelTimestamp, now);
        }

        #endregion

        internal Func<bool> RecognitionSessionAllowedHandler { get; set; }

        internal Func<bool> MixerSessionIsCurrentHandler { get; set; }

        internal string MixerRunId { get; set; }

        internal int MixerSlot { get; set; }

        /// <summary>
        /// The same counter that queued writes compare against, exposed so the mixer can tell
        /// reconnected streams apart.
        /// </summary>
        internal int MixerConnectionGeneration => Volatile.Read(ref grpcSessionGeneration);

        internal Action MixerConnectionChangedHandler { get; set; }

        internal Action<MixerInputState> MixerStateChangedHandler { get; set; }

        internal bool MixerPcmReady => mixerPcmReady;

        /// <summary>
        /// In mixer mode the ID is composed from the run ID, slot and generation, so results from
        /// different slots or reconnects do not collide. Outside mixer mode the service ID is
        /// returned unchanged.
        /// </summary>
        internal string PublicResultId(string id, int generation)
        {
            if (!string.IsNullOrEmpty(MixerRunId))
            {
                return MixerResultIdentity.Final(MixerRunId, MixerSlot, generation, id);
            }
            return id;
        }

        internal bool StartExternalPcm(CancellationToken token)
        {
            // The user is captured before the session starts. The allowed check below then fails
            // once the signed-in user object changes, mixer mode ends, or the mixer reports this
            // session as no longer current. With no mixer handler set, that last part counts as
            // true.
            ApplicationModePolicy.RequireActive(AppContext.User, ApplicationStartupMode.Mixer);
            var ownerUser = AppContext.User;
            RecognitionSessionAllowedHandler = () =>
                ReferenceEquals(ownerUser, AppContext.User) &&
                ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Mixer) &&
                (MixerSessionIsCurrentHandler?.Invoke() ?? true);

            lock (audioLifecycleSyncRoot)
            {
                if (mIsDisposed || string.IsNullOrEmpty(MixerRunId))
                {
                    return false;
                }

                // Cleared first so FeedExternalPcm drops input until the whole start sequence
                // below has succeeded.
                mixerPcmReady = false;
                MixerLastError = null;
                token.ThrowIfCancellationRequested();
                CancelReconnect();
                // Each step below runs in order under the lifecycle lock: dictionary, connection,
                // start-state reset, mixing loop. Cancellation is checked between steps and throws
                // instead of returning false.
                if (!DictionaryInit())
                {
                    return false;
                }

                token.ThrowIfCancellationRequested();
                isMicOff = false;
                // Audio fed from the mixer is taken to be 16 kHz 16-bit mono, the format the
                // 640-byte frames and the divide-by-32 timeline assume.
                recorderWaveFormat = new WaveFormat(SAMPLE_RATE, 16, 1);
                if (!createConnectGrpc(true, true, token))
                {
                    // Restored on connect failure so that FeedExternalPcm keeps ignoring input.
                    isMicOff = true;
                    return false;
                }

                token.ThrowIfCancellationRequested();
                ResetAudioStartState();
                StartMixingLoop(true, false);
                mixerPcmReady = true;
                MixerStateChangedHandler?.Invoke(MixerInputState.Recognizing);
                return true;
            }
        }

        internal void FeedExternalPcm(byte[] pcm)
        {
            // Input is ignored silently, not rejected, while the session is not ready, is
            // disposed, has the mic off, gets an empty buffer, or is no longer allowed.
            if (!mixerPcmReady || mIsDisposed || isMicOff || pcm == null || pcm.Length == 0 ||
                RecognitionSessionAllowedHandler?.Invoke() == false)
            {
                return;
            }

            lock (lockBuffer)
            {
                // 64,000 bytes is two seconds at 32,000 bytes per second. A chunk that would
                // exceed it throws instead of being dropped, so the caller learns the recognizer
                // has fallen behind.
                if (micInputBuffer.Count + pcm.Length > 64000)
                {
                    throw new InvalidOperationException("Mixer recognition queue exceeded two seconds.");
                }
                EnqueueMicAudio(pcm);
            }
        }

        internal void ReleaseMixerVad()
        {
            // Does nothing while the mixing loop runs, so the VAD is never disposed underneath a
            // loop that may still be using it.
            if (mixerLoopRunner.IsRunning)
            {
                return;
            }

            vad?.Dispose();
            vad = null;
        }

        private void StartRecognitionPerfDiagnostics()
        {
            ResetRecognitionPerfCounters();
        }

        private void LogRecognitionPerfSummary(string reason)
        {
            try
            {
                // -1 marks that no send queue exists, and such a value never feeds the running
                // maximum.
                int sendQueueCount = _sendQueue?.Count ?? -1;
                if (sendQueueCount >= 0)
                {
                    UpdateMax(ref _perfMaxSendQueueCount, sendQueueCount);
                }

                int micQueueCount;
                int systemQueueCount;
                int processQueueCount;
                int sentBufferBytes;
                long sentTimelineBytes;
                // Queue sizes are read under their own locks to get a consistent snapshot. Only
                // the counters come from Interlocked reads.
                lock (lockBuffer)
                {
                    micQueueCount = micInputBuffer.Count;
                    systemQueueCount = systemOutBuffer.Count;
                    processQueueCount = mixedProcessBuffer.Count;
                }
                lock (_audioLock)
                {
                    sentBufferBytes = sendedBuffer.Count;
                    sentTimelineBytes = sendedBuffer.EndOffset;
                }

                long responseTimestamp = Interlocked.Read(ref _perfLastResponseTimestamp);
                // -1 means no response has arrived since the counters were reset.
                long msSinceLastResponse = responseTimestamp == 0
                    ? -1
                    : ElapsedMilliseconds(responseTimestamp);
                string message =
                    "YYAPIsPerf[Summary] " +
                    "reason=" + reason + " " +
                    $"streaming={isStreaming} " +
                    $"grpcConnected={_grpcConnected} " +
                    $"micOff={isMicOff} " +
                    $"queue={sendQueueCount} " +
                    $"queueMax={Interlocked.Read(ref _perfMaxSendQueueCount)} " +
                    "micRawQueue=" + audioConvertWorkers.MicQueueCount + " " +
                    "systemRawQueue=" + audioConvertWorkers.SystemQueueCount + " " +
                    $"micCallbacks={Interlocked.Read(ref _perfMicCallbacks)} " +
                    $"systemCallbacks={Interlocked.Read(ref _perfSystemCallbacks)} " +
                    $"mixedChunks={Interlocked.Read(ref _perfMixedChunks)} " +
                    $"audioEnqueued={Interlocked.Read(ref _perfAudioEnqueued)} " +
                    $"audioDropped={Interlocked.Read(ref _perfAudioDropped)} " +
                    $"audioWrites={Interlocked.Read(ref _perfAudioWrites)} " +
                    $"configWrites={Interlocked.Read(ref _perfConfigWrites)} " +
                    $"responses={Interlocked.Read(ref _perfResponses)} " +
                    $"interim={Interlocked.Read(ref _perfInterimResponses)} " +
                    $"final={Interlocked.Read(ref _perfFinalResponses)} " +
                    $"slowWrites={Interlocked.Read(ref _perfSlowWrites)} " +
                    $"slowResponseProcesses={Interlocked.Read(ref _perfSlowResponseProcesses)} " +
                    $"slowVad={Interlocked.Read(ref _perfSlowVad)} " +
                    $"slowMixTicks={Interlocked.Read(ref _perfSlowMixTicks)} " +
                    $"maxWriteMs={Interlocked.Read(ref _perfMaxWriteMs)} " +
                    $"maxResponseProcessMs={Interlocked.Read(ref _perfMaxResponseProcessMs)} " +
                    $"maxResponseGapMs={Interlocked.Read(ref _perfMaxResponseGapMs)} " +
                    $"msSinceLastResponse={msSinceLastResponse} " +
                    $"micBufferBytes={micQueueCount} " +
                    $"systemBufferBytes={systemQueueCount} " +
                    $"mixedBufferBytes={processQueueCount} " +
                    $"sendedBufferBytes={sentBufferBytes} " +
                    $"audioTimelineMs={sentTimelineBytes / 32} " +
                    $"lastResultId={_perfLastResultId} " +
                    $"lastResultIsFinal={_perfLastResultIsFinal} " +
                    $"lastResultOffsetMs={_perfLastResultOffsetMs} " +
                    $"lastResultDurationMs={_perfLastResultDurationMs} " +
                    $"lastResultTranscriptLength={_perfLastResultTranscriptLength}";
                // The whole summary sits inside a catch-all, so a logging failure is logged and
                // never propagates into connect or shutdown code.
                LogRecognitionPerfInfo(message);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        /// <summary>
        /// Called on each connect. Timestamps return to 0, which the summary and the microphone
        /// meter read as "never happened". The last-result fields are plain writes, not
        /// Interlocked.
        /// </summary>
        private void ResetRecognitionPerfCounters()
        {
            Interlocked.Exchange(ref _perfMicCallbacks, 0);
            Interlocked.Exchange(ref _perfSystemCallbacks, 0);
            Interlocked.Exchange(ref _perfMixedChunks, 0);
            Interlocked.Exchange(ref _perfAudioEnqueued, 0);
            Interlocked.Exchange(ref _perfAudioDropped, 0);
            Interlocked.Exchange(ref _perfAudioWrites, 0);
            Interlocked.Exchange(ref _perfConfigWrites, 0);
            Interlocked.Exchange(ref _perfResponses, 0);
            Interlocked.Exchange(ref _perfInterimResponses, 0);
            Interlocked.Exchange(ref _perfFinalResponses, 0);
            Interlocked.Exchange(ref _perfSlowWrites, 0);
            Interlocked.Exchange(ref _perfSlowResponseProcesses, 0);
            Interlocked.Exchange(ref _perfSlowVad, 0);
            Interlocked.Exchange(ref _perfSlowMixTicks, 0);
            Interlocked.Exchange(ref _perfMaxWriteMs, 0);
            Interlocked.Exchange(ref _perfMaxResponseProcessMs, 0);
            Interlocked.Exchange(ref _perfMaxResponseGapMs, 0);
            Interlocked.Exchange(ref _perfMaxSendQueueCount, 0);
            Interlocked.Exchange(ref _perfLastResponseTimestamp, 0);
            Interlocked.Exchange(ref _perfLastQueueDropLogTimestamp, 0);
            Interlocked.Exchange(ref _perfLastAudioEnqueueTimestamp, 0);
            Interlocked.Exchange(ref _perfLastDriftDetailTimestamp, 0);
            Interlocked.Exchange(ref _perfLastMicIndicatorTimestamp, 0);
            _perfLastResultId = string.Empty;
            _perfLastResultIsFinal = false;
            _perfLastResultOffsetMs = 0;
            _perfLastResultDurationMs = 0;
            _perfLastResultTranscriptLength = 0;
        }
        /// <summary>
        /// Converts the byte offset at 32 bytes per millisecond. For example, 3,200,000 bytes gives
        /// 100,000 ms, and offsets beyond int.MaxValue ms are clamped rather than wrapped.
        /// </summary>
        private int GetCurrentAudioTimelineMs()
        {
            lock (_audioLock)
            {
                long offsetMs = sendedBuffer.EndOffset /
                    32;
                return offsetMs > int.MaxValue ? int.MaxValue : (int)offsetMs;
            }
        }

        private void UpdateLastResultSnapshot(string resultId, bool isFinal,
            int offsetMs, int durationMs, int transcriptLength)
        {
            // A null ID is stored as empty, so the summary log line never prints a null.
            _perfLastResultId = resultId ?? string.Empty;
            _perfLastResultIsFinal = isFinal;
            _perfLastResultOffsetMs = offsetMs;
            _perfLastResultDurationMs = durationMs;
            _perfLastResultTranscriptLength = transcriptLength;
        }

        /// <summary>
        /// Copies the five last-result fields into a new object, so callers get a snapshot that
        /// later results do not change.
        /// </summary>
        private RecognitionLastResultPerformanceSnapshot GetLastResultPerformanceSnapshot()
        {
            return new RecognitionLastResultPerformanceSnapshot
            {
                ResultId = _perfLastResultId,
                IsFinal = _perfLastResultIsFinal,
                OffsetMs = _perfLastResultOffsetMs,
                DurationMs = _perfLastResultDurationMs,
                TranscriptLength = _perfLastResultTranscriptLength
            };
        }
    }
