/*
 * Turns a stream of 16 kHz mono PCM16 bytes into sound-event notifications and a running speech
 * score. FeedPcm16 appends audio to a sliding window and marks an inference as pending every 0.1
 * s. A single background worker then copies the latest window, runs the classifier under the model
 * lock and picks the first target that passes its threshold. Each session start or stop bumps a
 * generation counter, so results from an older session are dropped. StartSession must succeed,
 * which means the model has loaded, before any audio is accepted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ZalreLia.Audio.Buffers;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;

namespace ZalreLia.Audio.Recognition;

/// <summary>
/// 16 kHz mono PCM から主要な環境音を検出する。
/// YAMNet LiteRT TensorFlow Lite Interpreter で 0.975 秒の発声窓を 0.1 秒ごとに
/// 評価し、Android YAMNet 系アプリの対象ラベルと同じ優先順位で判定する。
/// </summary>
internal sealed class AudioEventRecognitionService : IDisposable
{
    /// <summary>
    /// A lazily created single instance; the constructor is private, so every caller shares the
    /// same buffer, model and session state.
    /// </summary>
    private static readonly Lazy<AudioEventRecognitionService> _instance = new(() => new AudioEventRecognitionService());

    public static AudioEventRecognitionService Instance => _instance.Value;

    private const int SampleRate = 16000;

    /// <summary>
    /// 16000 * 975 / 1000 = 15600 samples per classified window.
    /// </summary>
    private const int WindowSamples = SampleRate * 975 / 1000;

    /// <summary>
    /// 1600 samples, so one inference is requested per 0.1 s of fed audio.
    /// </summary>
    private const int InferenceStrideSamples = SampleRate / 10;

    private static readonly TimeSpan NotifyCooldown = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Also serves as the threshold for several auxiliary labels in FindAndroidTarget, besides the
    /// speech gate.
    /// </summary>
    private const double AndroidSpeechThreshold = 0.30;

    /// <summary>
    /// Incremented on every StartSession and StopSession; an inference captures the value and its
    /// result is dropped if the value has changed by the time it is applied.
    /// </summary>
    private int _sessionGeneration;

    private LiteRtYamnetClassifier _liteRtClassifier;

    /// <summary>
    /// 0 or 1, swapped with Interlocked so that at most one ProcessBufferedAudioAsync loop runs at
    /// a time.
    /// </summary>
    private int _processing;

    private bool _disposed;

    private bool _sessionLoadAttempted;

    private bool _sessionAvailable;

    private bool _isRunning;

    /// <summary>
    /// A boolean, not a count: several strides that arrive before the worker runs collapse into one
    /// inference on the newest window.
    /// </summary>
    private bool _inferencePending;

    private int _samplesSinceLastInference;

    /// <summary>
    /// Guards the session flags, generation, sample window, pending flag and cooldown timestamp.
    /// </summary>
    private readonly object _bufferLock = new();

    private readonly PcmSampleWindow _sampleBuffer = new(WindowSamples);

    /// <summary>
    /// Serializes classifier calls against disposal of the classifier.
    /// </summary>
    private readonly object _modelLock = new();

    private readonly Dictionary<int, AudioEventTarget> _targetsByIndex = [];

    /// <summary>
    /// Reused for every inference; only the single worker fills it, under _bufferLock, before
    /// handing it to the classifier.
    /// </summary>
    private readonly float[] _waveformBuffer = new float[WindowSamples];

    /// <summary>
    /// Kept apart from _bufferLock so GetLatestSpeechGate readers never wait on audio appends.
    /// </summary>
    private readonly object _speechGateLock = new();

    private SpeechGateSnapshot _latestSpeechGate = new();

    /// <summary>
    /// MinValue lets the first detection of a session pass the cooldown check at once.
    /// </summary>
    private DateTime _lastRaisedAtUtc = DateTime.MinValue;

    public event EventHandler<AudioEventDetection> AudioEventDetected;

    private AudioEventRecognitionService()
    {
        RegisterTargets();
    }

    public string ModelDirectoryPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Audio", "Recognition", "Models");

    public string LiteRtModelPath => Path.Combine(ModelDirectoryPath, "yamnet.tflite");

    public bool IsRunning => !_disposed && _sessionAvailable && _isRunning;

    public string ActiveBackendName
    {
        get
        {
            if (_disposed || !_sessionAvailable || _liteRtClassifier is null)
            {
                return "None";
            }

            return "LiteRT";
        }
    }

    public bool EnsureModelLoaded()
    {
        lock (_modelLock)
        {
            return EnsureModelLoadedCore();
        }
    }

    /// <summary>
    /// Must be called with _modelLock held. Loading is tried only once per process: after one
    /// failure it keeps returning false without retrying.
    /// </summary>
    private bool EnsureModelLoadedCore()
    {
        if (_disposed)
        {
            return false;
        }

        if (_sessionAvailable && _liteRtClassifier is not null)
        {
            return true;
        }

        if (_sessionLoadAttempted)
        {
            return false;
        }

        // Set before the attempt, so a thrown exception also counts as the one allowed attempt.
        _sessionLoadAttempted = true;
        var processArchitecture = RuntimeInformation.ProcessArchitecture;

        try
        {
            // LiteRtYamnetClassifier owns the Interpreter lifetime.
            if (LiteRtYamnetClassifier.TryCreate(LiteRtModelPath, out _liteRtClassifier,
                    out var failure))
            {
                _sessionAvailable = true;
                ClsLog.Info($"YAMNet initialized: backend={ActiveBackendName}, processArchitecture={processArchitecture}, threads=1.");
                return true;
            }

            _sessionAvailable = false;
            ClsLog.Warn($"YAMNet LiteRT initialization failed: processArchitecture={processArchitecture}, reason={failure}. Speech recognition continues with WebRTC VAD; audio event classification is unavailable. Initialization will not be retried in this process.");
            return false;
        }
        catch (Exception ex)
        {
            _sessionAvailable = false;
            ClsLog.Error(ex, $"YAMNet LiteRT initialization failed: processArchitecture={processArchitecture}. Speech recognition continues with WebRTC VAD; audio event classification is unavailable.");
            return false;
        }
    }

    /// <summary>
    /// 認識セッション開始時にバッファとクールダウンを初期化する。
    /// </summary>
    public void StartSession()
    {
        if (_disposed)
        {
            return;
        }

        // The model is loaded outside _bufferLock, so a slow first load does not block FeedPcm16
        // or StopSession.
        if (!EnsureModelLoaded())
        {
            return;
        }

        lock (_bufferLock)
        {
            // Checked again under the lock; a second StartSession while running returns without
            // clearing the buffered audio.
            if (_disposed || _isRunning)
            {
                return;
            }

            _sessionGeneration++;
            _sampleBuffer.Clear();
            _lastRaisedAtUtc = DateTime.MinValue;
            _inferencePending = false;
            _samplesSinceLastInference = 0;
            ResetSpeechGate();
            _isRunning = true;
        }
    }

    public void StopSession()
    {
        lock (_bufferLock)
        {
            // Unlike StartSession this keeps _lastRaisedAtUtc, and it runs even when no session is
            // active.
            _isRunning = false;
            _sessionGeneration++;
            _sampleBuffer.Clear();
            _inferencePending = false;
            _samplesSinceLastInference = 0;
            ResetSpeechGate();
        }
    }

    /// <summary>
    /// 16 kHz mono PCM16 LE バイト列を受け取る。
    /// </summary>
    public void FeedPcm16(byte[] pcm16Bytes)
    {
        // A quick check outside the lock drops input early; fewer than 2 bytes cannot hold one
        // sample.
        if (_disposed || !_isRunning || !_sessionAvailable || pcm16Bytes is null || pcm16Bytes.Length < 2)
        {
            return;
        }

        // An odd trailing byte is not counted as a sample.
        var samplesRead = pcm16Bytes.Length / 2;

        lock (_bufferLock)
        {
            if (_disposed || !_isRunning)
            {
                return;
            }

            _sampleBuffer.Append(pcm16Bytes);
            _samplesSinceLastInference += samplesRead;

            // 同時刻で最大 1 件だけ保留し、新しい発声状態を優先する。
            if (_samplesSinceLastInference >= InferenceStrideSamples)
            {
                // The remainder is carried over. With 500-sample chunks, the fourth chunk reaches
                // 2000, which leaves 400 and sets pending.
                _samplesSinceLastInference %= InferenceStrideSamples;
                _inferencePending = true;
            }
        }

        // Called even when no stride was reached; the worker then finds nothing pending and exits.
        ScheduleProcessing();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so that a worker loop and FeedPcm16 see the disposed state while StopSession
        // clears the session.
        _disposed = true;
        StopSession();

        // Taking the model lock waits for any inference in progress before the classifier is
        // released.
        lock (_modelLock)
        {
            _liteRtClassifier?.Dispose();
            _liteRtClassifier = null;
        }

        lock (_bufferLock)
        {
            _sampleBuffer.Clear();
            _lastRaisedAtUtc = DateTime.MinValue;
            _inferencePending = false;
            _samplesSinceLastInference = 0;
        }
    }

    private void RegisterTargets()
    {
        // Keys are model output indices. 19 and 20 both map to baby_cry, and FindAndroidTarget
        // only ever reports the targets whose indices it passes to Detected.
        AddTarget("laughter", "Laughter", "Snicker", 16);

        AddTarget("baby_cry", "Baby cry", "Crying, sobbing", 19);
        AddTarget("baby_cry", "Baby cry", "Baby cry, infant cry", 20);
        AddTarget("whistle", "Whistle", "Whistling", 35);
        AddTarget("cough", "Cough", "Cough", 42);
        AddTarget("sneeze", "Sneeze", "Sneeze", 44);

        AddTarget("clapping", "Clapping", "Clapping", 58);

        AddTarget("dog", "Dog", "Dog", 69);
        AddTarget("cat", "Cat", "Cat", 76);

        AddTarget("buzzer", "Buzzer", "Bell", 195);

        AddTarget("siren", "Siren", "Vehicle horn, car horn, honking", 302);
        AddTarget("emergency_siren", "Emergency siren", "Police car (siren)", 317);
        AddTarget("emergency_siren", "Emergency siren", "Ambulance (siren)", 318);
        AddTarget("emergency_siren", "Emergency siren", "Fire engine, fire truck (siren)", 319);

        AddTarget("train", "Train", "Train", 323);
        AddTarget("telephone", "Telephone", "Telephone", 383);
    }

    private void AddTarget(string eventKey, string displayName, string modelDisplayName, int index)
    {
        var target = new AudioEventTarget
        {
            EventKey = eventKey, DisplayName = displayName, ModelDisplayName = modelDisplayName, Index = index
        };
        // A repeated index replaces the earlier target.
        _targetsByIndex[index] = target;
    }

    private void ScheduleProcessing()
    {
        if (Interlocked.Exchange(ref _processing, 1) != 0)
        {
            return;
        }

        // Fire-and-forget; the method catches and logs its own exceptions.
        _ = Task.Run(ProcessBufferedAudioAsync);
    }

    private async Task ProcessBufferedAudioAsync()
    {
        try
        {
            while (_isRunning && _sessionAvailable)
            {
                float[] waveform = null;
                int generation;

                lock (_bufferLock)
                {
                    // The worker exits once no newer stride is waiting, and a later FeedPcm16
                    // starts it again.
                    if (!_inferencePending)
                    {
                        return;
                    }

                    _inferencePending = false;
                    generation = _sessionGeneration;
                    waveform = CreateLatestPaddedWindow();
                }

                if (waveform is null)
                {
                    return;
                }

                AudioEventDetection detection;

                lock (_modelLock)
                {
                    // Disposal is checked under the model lock, so the classifier cannot be
                    // released during RunInference.
                    detection = _disposed ? null : RunInference(waveform, generation);
                }

                if (detection is not null)
                {
                    RaiseIfNeeded(detection);
                }

                // Yields between iterations so the loop does not keep one thread-pool thread busy
                // without a break.
                await Task.Yield();
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
        finally
        {
            // The flag is cleared before pending work is checked again. A FeedPcm16 call that set
            // pending while the flag was still 1 saw its ScheduleProcessing return early, and this
            // recheck starts a new worker for that audio.
            Interlocked.Exchange(ref _processing, 0);
            bool hasPendingWork;

            lock (_bufferLock)
            {
                hasPendingWork = _isRunning && _inferencePending;
            }

            if (hasPendingWork)
            {
                ScheduleProcessing();
            }
        }
    }

    private AudioEventDetection RunInference(float[] waveform, int generation)
    {
        try
        {
            // Read once into a local so the null check and the call use the same instance.
            var liteRtClassifier = _liteRtClassifier;

            if (liteRtClassifier is null || !liteRtClassifier.TryClassify(waveform, out var output))
            {
                return null;
            }

            if (output is null || output.Length == 0)
            {
                return null;
            }

            lock (_bufferLock)
            {
                // Drops the result if the session stopped or restarted while the classifier ran,
                // so a stale speech score never overwrites the new session's gate.
                if (!_isRunning || generation != _sessionGeneration)
                {
                    return null;
                }

                // YAMNet の speech クラスを音声区間の判定に使う。
                UpdateSpeechGate(output);
            }

            // Target selection runs outside _bufferLock because it only reads the output array and
            // the dictionary, which does not change after construction.
            var target = FindAndroidTarget(output);

            if (target is null)
            {
                return null;
            }

            return new AudioEventDetection
            {
                SessionGeneration = generation,
                EventKey = target.Target.EventKey,
                DisplayName = target.Target.DisplayName,
                ModelLabel = target.Target.ModelDisplayName,
                Score = target.Probability,
                DetectedAtUtc = DateTime.UtcNow
            };
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            return null;
        }
    }

    private float[] CreateLatestPaddedWindow()
    {
        var waveform = _waveformBuffer;
        _sampleBuffer.CopyLatestPadded(waveform);
        return waveform;
    }

    private TargetScore FindAndroidTarget(float[] output)
    {
        // Indices outside the output array score 0.0, so a shorter output simply fails those
        // checks.
        double ScoreAt(int index) => index >= 0 && index < output.Length ? output[index] : 0.0;

        // Builds the reported result; it returns null only when the index was not registered in
        // RegisterTargets.
        TargetScore Detected(int index, double threshold) =>
            _targetsByIndex.TryGetValue(index, out var target)
                ? new TargetScore
                {
                    Target = target, RawScore = output[index], Probability = ScoreAt(index), Threshold = threshold
                }
                : null;

        // Android と同じ優先順位で評価する。
        // 笑い声: P_Laughter > 0.1
        if (ScoreAt(16) > 0.1)
        {
            return Detected(16, 0.1);
        }

        // 赤ちゃん泣き声: Crying または Baby cry が 0.5 を超える。
        if (ScoreAt(19) > 0.5 || ScoreAt(20) > 0.5)
        {
            // Reported under index 19 with index 19's score, even when only index 20 passed.
            return Detected(19, 0.5);
        }

        // 指笛
        if (ScoreAt(35) > 0.5)
        {
            return Detected(35, 0.5);
        }

        // 咳
        if (ScoreAt(42) > 0.5)
        {
            return Detected(42, 0.5);
        }

        // くしゃみ
        if (ScoreAt(44) > 0.5)
        {
            return Detected(44, 0.5);
        }

        // 拍手: 直接ラベルの合計または補助ラベル。
        if (ScoreAt(56) + ScoreAt(58) > 0.5 || ScoreAt(360) > AndroidSpeechThreshold)
        {
            return Detected(58, 0.5);
        }

        // 犬: Dog が 0.5、または補助ラベルが補助閾値を超える。
        if (ScoreAt(69) > 0.5 || ScoreAt(73) > AndroidSpeechThreshold)
        {
            return Detected(69, 0.5);
        }

        // 猫: Cat が 0.5、または補助ラベルが補助閾値を超える。
        if (ScoreAt(76) > 0.5 || ScoreAt(78) > AndroidSpeechThreshold)
        {
            return Detected(76, 0.5);
        }

        // ベル / 玄関チャイム相当の Bell: 直接ラベルまたは ding/dong 補助ラベル。
        if (ScoreAt(195) > 0.2 || ScoreAt(200) > 0.2 ||
            ScoreAt(314) > 0.2 || ScoreAt(349) > 0.2 || ScoreAt(350) > 0.2)
        {
            return Detected(195, 0.2);
        }

        // サイレン: 車向け直接ラベル、直接 Siren、Siren 補助ラベル。
        if (ScoreAt(176) > AndroidSpeechThreshold || ScoreAt(302) > 0.25 || ScoreAt(198) > 0.5)
        {
            return Detected(302, 0.25);
        }

        // 緊急車両サイレン: Ambulance を優先し、次に Police、それ以外は Fire engine とする。
        if (ScoreAt(316) > 0.4)
        {
            // Ambulance wins at its own lower bar: with 316 at 0.5 and 318 at 0.2, 318 is
            // reported. Otherwise 317 is reported only if it beats both 318 and 319, and 319 is
            // the fallback.
            if (ScoreAt(318) > 0.15)
            {
                return Detected(318, 0.15);
            }

            if (ScoreAt(317) > ScoreAt(318) && ScoreAt(317) > ScoreAt(319))
            {
                return Detected(317, 0.4);
            }

            return Detected(319, 0.4);
        }

        // 電車
        if (ScoreAt(323) > 0.6)
        {
            return Detected(323, 0.6);
        }

        // 電話
        if (ScoreAt(383) > 0.5 || ScoreAt(384) > 0.5 || ScoreAt(385) > 0.5)
        {
            return Detected(383, 0.5);
        }

        // Null means no target passed, and nothing is raised for this window.
        return null;
    }

    private void RaiseIfNeeded(AudioEventDetection detection)
    {
        var shouldRaise = false;
        var now = DateTime.UtcNow;

        lock (_bufferLock)
        {
            if (!_isRunning || detection.SessionGeneration != _sessionGeneration)
            {
                return;
            }

            // One raise per second across all event kinds. A cough 0.4 s after a raised laugh is
            // dropped.
            if (now - _lastRaisedAtUtc >= NotifyCooldown)
            {
                // The timestamp advances before the setting is checked, so the cooldown applies
                // even when notifications are disabled.
                _lastRaisedAtUtc = now;
                shouldRaise = true;
            }
        }

        if (shouldRaise && (AppContext.Settings?.RecordingSetting?.IsAudioEventRecognitionEnabled ?? false))
        {
            // Invoked outside the lock on the worker thread, so handlers run off the caller's
            // thread.
            AudioEventDetected?.Invoke(this, detection);
        }
    }

    /// <summary>
    /// Lets a consumer confirm a detection still belongs to the running session before acting on
    /// it, for example after its handler ran asynchronously.
    /// </summary>
    internal bool IsCurrentDetection(AudioEventDetection detection)
    {
        lock (_bufferLock)
        {
            return !_disposed && _isRunning && detection?.SessionGeneration == _sessionGeneration;
        }
    }

    /// <summary>
    /// 最新の発話判定スナップショットを返す。
    /// </summary>
    public SpeechGateSnapshot GetLatestSpeechGate()
    {
        // Returns a copy, so callers cannot change the stored snapshot.
        lock (_speechGateLock)
        {
            return new SpeechGateSnapshot
            {
                HasDecision = _latestSpeechGate.HasDecision, IsSpeechLike = _latestSpeechGate.IsSpeechLike,
                AverageProbability = _latestSpeechGate.AverageProbability,
                UpdatedAtUtc = _latestSpeechGate.UpdatedAtUtc
            };
        }
    }

    private void UpdateSpeechGate(float[] output)
    {
        // Index 0 is read as the speech score; an empty output would give 0.0 and count as not
        // speech.
        var probability = output is { Length: > 0 } ? output[0] : 0.0;

        lock (_speechGateLock)
        {
            // AverageProbability holds the latest window's score alone, compared against 0.30.
            _latestSpeechGate = new SpeechGateSnapshot
                { HasDecision = true, IsSpeechLike = probability > AndroidSpeechThreshold, AverageProbability = probability, UpdatedAtUtc = DateTime.UtcNow };
        }
    }

    private void ResetSpeechGate()
    {
        lock (_speechGateLock)
        {
            // HasDecision goes back to false, so readers can tell that no window has been scored
            // since the session started or stopped.
            _latestSpeechGate = new SpeechGateSnapshot();
        }
    }

    public sealed class SpeechGateSnapshot
    {
        public bool HasDecision { get; set; }

        public bool IsSpeechLike { get; set; }

        public double AverageProbability { get; set; }

        public DateTime UpdatedAtUtc { get; set; }
    }

    private sealed class AudioEventTarget
    {
        public string EventKey { get; set; }

        public string DisplayName { get; set; }

        public string ModelDisplayName { get; set; }

        public int Index { get; set; }
    }

    /// <summary>
    /// RawScore and Probability are both read from the same reported index, never from the label
    /// that actually passed its threshold.
    /// </summary>
    private sealed class TargetScore
    {
        public AudioEventTarget Target { get; set; }

        public double RawScore { get; set; }

        public double Probability { get; set; }

        public double Threshold { get; set; }
    }
}
