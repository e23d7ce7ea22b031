/*
 * Queues captured speech buffers for upload and processes them one at a time on a single
 * background thread, which the first accepted request starts. Each request is encoded from its raw
 * bytes to a temporary AAC file, or written as WAV when encoding throws, then uploaded under a
 * meeting-scoped key. The request's handler is called only after a successful upload, and only if
 * the request may still be uploaded. The queue is bounded by item count and by total bytes; bytes
 * are added on enqueue and removed only after processing or clearing, so the request in progress
 * still counts.
 */
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Threading;
using ZalreLia.Models;

namespace ZalreLia.Audio.Processing
{
    /// <summary>
    /// Carries the buffer and its capture format, plus the user, meeting and cancellation checks
    /// that CanUpload re-evaluates at each stage.
    /// </summary>
    internal sealed class AudioUploadRequest
    {
        public S3UploadAudioData Data { get; set; }

        public Enumes.SchemaVersionEnum Version { get; set; }

        public string UserCode { get; set; }

        public string MeetingId { get; set; }

        public WaveFormat RecorderWaveFormat { get; set; }

        public Action<S3UploadAudioData, string> UploadedAudioHandler { get; set; }

        public Func<bool> ShouldCancel { get; set; }

        public long EnqueuedTimestamp { get; set; }
    }

    internal static class AudioUploadService
    {
        private const int MaxQueuedItems = 100;
        /// <summary>
        /// Limits raw audio held across waiting and in-progress requests, applied alongside the
        /// 100-item bound.
        /// </summary>
        private const long MaxQueuedAudioBytes = 64L * 1024L * 1024L;
        private static readonly bool EnableS3ImmediateDiagnostics = false;

        /// <summary>
        /// The capacity makes TryAdd fail at once when 100 requests are waiting, instead of
        /// blocking the caller.
        /// </summary>
        private static readonly BlockingCollection<AudioUploadRequest> UploadQueue =
            new(new ConcurrentQueue<AudioUploadRequest>(), MaxQueuedItems);
        private static readonly object QueueLock = new();
        private static readonly object MediaFoundationLock = new();
        private static long queuedAudioBytes;
        private static int workerStarted;
        private static bool mediaFoundationStarted;

        /// <summary>
        /// Returns false without queuing when the request is null or cancelled; when it lacks an
        /// audio id, handler, meeting id or buffer; when it already has an audioPath; or when
        /// either bound would be exceeded.
        /// </summary>
        public static bool Enqueue(AudioUploadRequest request)
        {
            if (request == null
                || request.ShouldCancel?.Invoke() == true
                || request.Data == null
                || string.IsNullOrWhiteSpace(request.Data.audioId)
                || request.UploadedAudioHandler == null
                || string.IsNullOrEmpty(request.MeetingId)
                || !string.IsNullOrEmpty(request.Data.audioPath)
                || request.Data.audio_buff == null)
            {
                WriteS3ImmediateDiagnostic(
                    $"S3Upload enqueue skipped: hasRequest={request != null} " +
                    $"cancelled={request?.ShouldCancel?.Invoke() == true} " +
                    $"hasData={request?.Data != null} hasMeeting={!string.IsNullOrEmpty(request?.MeetingId)} " +
                    $"hasAudio={request?.Data?.audio_buff != null}");
                return false;
            }

            long requestBytes = request.Data.audio_buff.Length;
            // The byte check and the add run under one lock, so two callers cannot both pass the
            // check and together exceed the byte limit.
            lock (QueueLock)
            {
                if (queuedAudioBytes + requestBytes > MaxQueuedAudioBytes)
                {
                    WriteS3ImmediateDiagnostic(
                        $"S3Upload enqueue rejected: reason=queue-bytes queuedItems={UploadQueue.Count} " +
                        $"queuedBytes={queuedAudioBytes} requestBytes={requestBytes}");
                    ClsLog.Error(
                        $"Audio upload queue is full. queuedItems={UploadQueue.Count}, " +
                        $"queuedBytes={queuedAudioBytes}, requestBytes={requestBytes}");
                    return false;
                }

                request.EnqueuedTimestamp = Stopwatch.GetTimestamp();
                Interlocked.Add(ref queuedAudioBytes, requestBytes);
                // Bytes are counted before TryAdd and rolled back if the item bound rejects the
                // request. For example, with 60 MiB queued, a 5 MiB buffer fails the byte check,
                // while a 3 MiB one is queued unless 100 items are already waiting.
                if (!UploadQueue.TryAdd(request))
                {
                    Interlocked.Add(ref queuedAudioBytes, -requestBytes);
                    WriteS3ImmediateDiagnostic(
                        $"S3Upload enqueue rejected: reason=queue-items queuedItems={UploadQueue.Count} " +
                        $"queuedBytes={queuedAudioBytes} requestBytes={requestBytes}");
                    ClsLog.Error(
                        $"Audio upload queue is full. queuedItems={UploadQueue.Count}, " +
                        $"queuedBytes={queuedAudioBytes}, requestBytes={requestBytes}");
                    return false;
                }
            }

            EnsureWorkerStarted();
            return true;
        }

        /// <summary>
        /// Drains only items still waiting. A request the worker is already processing keeps its
        /// bytes counted until the worker finishes it.
        /// </summary>
        public static void ClearPending()
        {
            long removedBytes = 0;
            while (UploadQueue.TryTake(out var removed))
            {
                removedBytes += removed?.Data?.audio_buff?.Length ?? 0;
            }

            if (removedBytes > 0)
            {
                Interlocked.Add(ref queuedAudioBytes, -removedBytes);
            }
        }

        /// <summary>
        /// Skips an empty buffer or blank directory. Otherwise the diagnostic files are written on
        /// a thread-pool thread, so the caller does not wait for encoding.
        /// </summary>
        public static void SaveLocalDiagnosticsAsync(AudioUploadRequest request, string directory)
        {
            if (request?.Data?.audio_buff == null
                || request.Data.audio_buff.Length == 0
                || string.IsNullOrWhiteSpace(directory))
            {
                return;
            }

            ThreadPool.QueueUserWorkItem(_ => SaveLocalDiagnostics(request, directory));
        }

        private static void EnsureWorkerStarted()
        {
            // CompareExchange lets exactly one caller flip the flag from 0 to 1 and start the
            // thread.
            if (Interlocked.CompareExchange(ref workerStarted, 1, 0) != 0)
            {
                return;
            }

            BackgroundThreadHelper.Start(ProcessQueue, "AudioUploadQueue");
        }

        private static void ProcessQueue()
        {
            // Blocks while the queue is empty, and each request is processed to completion before
            // the next is taken.
            foreach (var request in UploadQueue.GetConsumingEnumerable())
            {
                long startTimestamp = Stopwatch.GetTimestamp();
                // Captured before processing so the same amount is released in finally even if
                // Process throws.
                long requestBytes = request?.Data?.audio_buff?.Length ?? 0;
                WriteS3ImmediateDiagnostic(
                    $"S3Upload dequeued: audioId={request?.Data?.audioId} requestBytes={requestBytes} " +
                    $"queueItems={UploadQueue.Count} queueBytes={Interlocked.Read(ref queuedAudioBytes)}");
                try
                {
                    Process(request);
                }
                catch (Exception exception)
                {
                    ClsLog.Error(exception);
                }
                finally
                {
                    Interlocked.Add(ref queuedAudioBytes, -requestBytes);
                    WriteS3ImmediateDiagnostic(
                        $"S3Upload processing finished: audioId={request?.Data?.audioId} elapsedMs={ElapsedMilliseconds(startTimestamp)} " +
                        $"queueItems={UploadQueue.Count} queueBytes={Interlocked.Read(ref queuedAudioBytes)}");
                }
            }
        }

        /// <summary>
        /// CanUpload is checked before encoding, again inside the upload helper, and once more
        /// after the upload. A cancellation or user change at any of these points stops the handler
        /// from being called.
        /// </summary>
        private static void Process(AudioUploadRequest request)
        {
            if (!CanUpload(request))
            {
                return;
            }

            // The object key uses a fresh GUID rather than the request's audioId, for example
            // meeting-{MeetingId}/{guid}.m4a.
            var audioId = Guid.NewGuid();
            var tempBase = Path.Combine(Path.GetTempPath(), audioId.ToString());
            var m4aPath = tempBase + ".m4a";
            var wavPath = tempBase + ".wav";
            try
            {
                string uploadPath;
                string s3Key;
                try
                {
                    var encodeStart = Stopwatch.GetTimestamp();
                    WriteS3ImmediateDiagnostic(
                        $"S3Upload encode started: audioId={request.Data.audioId} format=m4a inputBytes={request.Data.audio_buff.Length}");
                    CreateM4a(request, m4aPath);
                    WriteS3ImmediateDiagnostic(
                        $"S3Upload encode completed: audioId={request.Data.audioId} format=m4a elapsedMs={ElapsedMilliseconds(encodeStart)} " +
                        $"outputBytes={new FileInfo(m4aPath).Length}");
                    uploadPath = m4aPath;
                    s3Key = $"meeting-{request.MeetingId}/{audioId}.m4a";
                }
                catch (Exception exception)
                {
                    // Any failure in AAC encoding falls back to a WAV of the raw bytes. If writing
                    // the WAV also throws, the exception reaches ProcessQueue and nothing is
                    // uploaded.
                    ClsLog.Error(exception);
                    WriteS3ImmediateDiagnostic(
                        $"S3Upload encode failed: audioId={request.Data.audioId} format=m4a exception={exception.GetType().Name} " +
                        $"hresult=0x{exception.HResult:X8}");
                    CreateWav(request, wavPath);
                    uploadPath = wavPath;
                    s3Key = $"meeting-{request.MeetingId}/{audioId}.wav";
                }

                if (UploadWithCredentialRetry(request, uploadPath, s3Key) && CanUpload(request))
                {
                    request.UploadedAudioHandler?.Invoke(request.Data, s3Key);
                }
            }
            finally
            {
                // Both paths are passed because usually only one of the files was written; a
                // missing file is skipped.
                AudioConverter.DeleteTemporaryFiles(m4aPath, wavPath);
            }
        }

        /// <summary>
        /// Writes the raw bytes as WAV plus a 192000 bps AAC copy, named with a local-time and
        /// audio id prefix. Any failure is logged as a warning and does not affect the queue.
        /// </summary>
        private static void SaveLocalDiagnostics(AudioUploadRequest request, string directory)
        {
            try
            {
                Directory.CreateDirectory(directory);
                var audioId = string.IsNullOrWhiteSpace(request.Data.audioId)
                    ? Guid.NewGuid().ToString("N") : request.Data.audioId;
                var prefix = $"{DateTime.Now:yyyyMMdd-HHmmssfff}-{audioId}";
                var wavPath = Path.Combine(directory, prefix + "-source-16k.wav");
                var m4aPath = Path.Combine(directory, prefix + "-aac-192k.m4a");
                CreateWav(request, wavPath);
                CreateM4a(request, m4aPath, bitrate: 192000);
            }
            catch (Exception exception)
            {
                ClsLog.Warn(
                    "Recognition audio diagnostics could not be saved: " +
                    exception.Message);
            }
        }

        /// <summary>
        /// Mixes stereo to mono at half volume per side, resamples to 44100 Hz with the WDL
        /// resampler unless already at that rate, and narrows to 16-bit before encoding. Sources
        /// with more than two channels are encoded without mixdown.
        /// </summary>
        private static void CreateM4a(
            AudioUploadRequest request,
            string path,
            int bitrate = 64000)
        {
            // Starts Media Foundation at most once; this class never shuts it down.
            EnsureMediaFoundationStarted();

            ISampleProvider sampleProvider =
                AudioConverter.CreateSampleProviderFromRaw(
                    request.Data.audio_buff,
                    request.RecorderWaveFormat);
            if (sampleProvider.WaveFormat.Channels == 2)
            {
                sampleProvider = new StereoToMonoSampleProvider(sampleProvider)
                {
                    LeftVolume = 0.5f,
                    RightVolume = 0.5f
                };
            }
            if (sampleProvider.WaveFormat.SampleRate != 44100)
            {
                sampleProvider = new WdlResamplingSampleProvider(
                    sampleProvider,
                    44100);
            }

            IWaveProvider source = new SampleToWaveProvider16(sampleProvider);
            MediaFoundationEncoder.EncodeToAac(source, path, bitrate);
        }

        private static void CreateWav(AudioUploadRequest request, string path)
        {
            // Uses the same default format as CreateSampleProviderFromRaw, so both outputs
            // interpret the bytes the same way. The bytes are written unchanged behind a WAV
            // header.
            var format = request.RecorderWaveFormat ?? new WaveFormat(16000, 16, 1);
            using var writer = new WaveFileWriter(path, format);
            writer.Write(request.Data.audio_buff, 0, request.Data.audio_buff.Length);
        }

        /// <summary>
        /// Makes a single upload attempt, passing a callback that returns true once CanUpload
        /// fails. Any exception is logged and turned into false, so Process skips the handler.
        /// </summary>
        private static bool UploadWithCredentialRetry(
            AudioUploadRequest request,
            string localPath,
            string s3Key)
        {
            if (!CanUpload(request))
            {
                return false;
            }

            long transferStart = Stopwatch.GetTimestamp();
            try
            {
                long fileBytes = new FileInfo(localPath).Length;
                WriteS3ImmediateDiagnostic(
                    $"S3Upload transfer started: audioId={request.Data.audioId} key={s3Key} fileBytes={fileBytes}");
                using var s3Manager = new S3Manager(request.Version);
                s3Manager.S3UploadFileOrThrow(
                    S3Manager.GetSoundBucket(request.Version),
                    localPath,
                    s3Key,
                    () => !CanUpload(request));
                WriteS3ImmediateDiagnostic(
                    $"S3Upload transfer completed: audioId={request.Data.audioId} key={s3Key} elapsedMs={ElapsedMilliseconds(transferStart)}");
                return true;
            }
            catch (Exception exception)
            {
                ClsLog.Error(exception);
                WriteS3ImmediateDiagnostic(
                    $"S3Upload failed: exception={exception.GetType().Name} hresult=0x{exception.HResult:X8} " +
                    $"elapsedMs={ElapsedMilliseconds(transferStart)} " +
                    $"queueItems={UploadQueue.Count} queueBytes={Interlocked.Read(ref queuedAudioBytes)}");
                return false;
            }
        }

        private static bool CanUpload(AudioUploadRequest request)
        {
            // A request stays uploadable only while it is not cancelled and the signed-in user's
            // UserCode matches, by ordinal comparison, the code stored on the request. With no
            // signed-in user, this returns false.
            return request?.Data != null
                && !string.IsNullOrWhiteSpace(request.Data.audioId)
                && request.UploadedAudioHandler != null
                && request.ShouldCancel?.Invoke() != true
                && AppContext.User != null
                && string.Equals(
                    AppContext.User.UserCode,
                    request.UserCode,
                    StringComparison.Ordinal);
        }

        private static long ElapsedMilliseconds(long startTimestamp)
        {
            // Multiplies before dividing to keep precision. For example, a span of 25000000 ticks
            // at a frequency of 10000000 gives 2500 ms.
            return (Stopwatch.GetTimestamp() - startTimestamp) * 1000L
                / Stopwatch.Frequency;
        }

        private static void WriteS3ImmediateDiagnostic(string message)
        {
            // The flag is a readonly false field, so this returns at once, though callers still
            // build their message strings.
            if (!EnableS3ImmediateDiagnostics)
            {
                return;
            }

            DiagnosticTrace.Trace($"{DateTime.Now:HH:mm:ss:fff} | {message}");
        }

        private static void EnsureMediaFoundationStarted()
        {
            // The lock stops the worker and a diagnostics thread from both calling Startup.
            lock (MediaFoundationLock)
            {
                if (mediaFoundationStarted)
                {
                    return;
                }

                MediaFoundationApi.Startup();
                mediaFoundationStarted = true;
            }
        }
    }
}
