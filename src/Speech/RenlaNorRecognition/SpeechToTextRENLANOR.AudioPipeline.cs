/*
 * Runs the capture side of the recogniser: it starts, stops and restarts the audio pipeline,
 * builds the echo-cancellation stage and its diagnostic WAV writers, mixes microphone and system
 * audio into mono frames, and gates uploads of recognised clips. AudioRecordStart stops any
 * running pipeline, then hands callbacks to AudioRecognitionLifecycle, which resets state, starts
 * the converter workers and the mixing loop, and opens the devices. Capture callbacks push PCM
 * into micInputBuffer and systemOutBuffer under lockBuffer. The mixing loop pulls one frame from
 * each, blends them with speech-priority gains and groups the result into fixed-size processing
 * chunks. Generation counters and separate locks for lifecycle, buffers, pre-roll and the
 * sent-audio timeline keep stale callbacks and concurrent resets apart.
 */
using System;
using System.IO;
using System.Threading;
using NAudio;
using NAudio.Wave;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ZalreLia.Audio.Capture;
using ZalreLia.Audio.Diagnostics;
using ZalreLia.Audio.Processing;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Speech.Streaming;
using System.Collections.Generic;
namespace ZalreLia.Speech.RenlaNorRecognition
{
    internal partial class SpeechToTextRENLANOR : IDisposable
    {
        /// <summary>
        /// Starts a new streaming session and returns its generation number, so work tagged with an
        /// older number can be recognised as stale. The sent-audio timeline, the audio origins, the
        /// last final-range diagnostics and the send buffers are all reset together.
        /// </summary>
        private int StartNewSentAudioTimeline()
        {
            int generation;
            lock (sentAudioTimelineLock)
            {
                // Incremented inside the lock, so two concurrent callers always get distinct,
                // increasing generations.
                generation = ++grpcSessionGeneration;
                // ResetSentAudioTimeline takes sentAudioTimelineLock again; Monitor locks are
                // reentrant, so the nested acquire succeeds on the same thread.
                ResetSentAudioTimeline();
                grpcRecognitionAudioOrigins = new GrpcRecognitionAudioOrigins();
                lastFinalAudioRangeDiagnostics = null;

                // Lock order here is sentAudioTimelineLock, then _audioLock; any other path that
                // takes both must use the same order or the two can deadlock.
                lock (_audioLock)
                {
                    sendedBuffer.Clear();
                    removedOffsetIndex = 0;
                    escapeBuffer.Clear();
                }
            }

            return generation;
        }

        /// <summary>
        /// Drops every recorded timeline entry and forgets the in-flight write, so the next write
        /// starts from offset zero.
        /// </summary>
        private void ResetSentAudioTimeline()
        {
            lock (sentAudioTimelineLock)
            {
                sentAudioTimeline.Clear();
                activeAudioWriteCompletion = null;
                activeAudioWriteEnd = 0L;
            }
        }

        /// <summary>
        /// Sends a recognised clip either to a local diagnostics folder or to the upload queue,
        /// never to both.
        /// </summary>
        private void QueueAudioUpload(byte[] audioBytes, string resultId)
        {
            // In diagnostic mode the clip only goes to disk under LocalApplicationData, and the
            // user, meeting and setting checks below are skipped.
            if (SAVE_RECOGNITION_AUDIO_LOCALLY_FOR_DIAGNOSTICS)
            {
                AudioUploadService.SaveLocalDiagnosticsAsync(
                    new AudioUploadRequest
                    {
                        Data = new S3UploadAudioData { audio_buff = audioBytes, audioId = resultId },
                        RecorderWaveFormat = recorderWaveFormat
                    },
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ObnoZa",
                        "RecognitionAudioDiagnostics"));
                return;
            }
            var user = AppContext.User;
            // Read once here; the same value is passed to the request and used later in
            // ShouldCancel to notice a meeting change.
            var meetingId = MeetingIdProvider?.Invoke();
            // When no AudioUploadAllowedHandler is set, the ?? falls back to mIsDisposed, so a
            // disposed instance skips and a live one continues. An upload also needs a user, a
            // non-empty meeting id and the sendVoiceData setting.
            if ((!AudioUploadAllowedHandler?.Invoke() ?? mIsDisposed) || user == null ||
                string.IsNullOrEmpty(meetingId) ||
                !SeltaVia.YYAppSettingData.sendVoiceData)
            {
                // The same skip reasons go to both the trace and the warning log, so either one
                // explains why a clip was not uploaded.
                DiagnosticTrace.Trace(
                    $"S3Upload skipped: disposed={mIsDisposed}, " +
                    $"hasUser={user != null}, " +
                    $"hasMeeting={!string.IsNullOrEmpty(meetingId)}, " +
                    $"sendVoiceData={SeltaVia.YYAppSettingData.sendVoiceData}, " +
                    $"resultId={resultId}");
                ClsLog.Warn(
                    $"YYAPIs audio upload skipped: disposed={mIsDisposed}, " +
                    $"hasUser={user != null}, " +
                    $"hasMeeting={!string.IsNullOrEmpty(meetingId)}, " +
                    $"sendVoiceData={SeltaVia.YYAppSettingData.sendVoiceData}, " +
                    $"resultId={resultId}");
                return;
            }

            var data = new S3UploadAudioData
            {
                audio_buff = audioBytes,
                audioId = resultId
            };

            // ShouldCancel lets the queue drop a request that is still waiting when the signed-in
            // user object changes (compared by reference), the meeting id changes (compared
            // ordinally), or uploading stops being allowed. Without a handler it falls back to not
            // being disposed.
            AudioUploadService.Enqueue(new AudioUploadRequest
            {
                Data = data,
                Version = user.Version,
                UserCode = user.UserCode,
                MeetingId = meetingId,
                RecorderWaveFormat = recorderWaveFormat,
                UploadedAudioHandler = UploadedAudioHandler,
                ShouldCancel = () =>
                    !ReferenceEquals(AppContext.User, user) ||
                    !string.Equals(
                        MeetingIdProvider?.Invoke(),
                        meetingId,
                        StringComparison.Ordinal) ||
                    !(AudioUploadAllowedHandler?.Invoke() ?? !mIsDisposed)
            });
        }

        /// <summary>
        /// Records the latest voice activity state; the value 1 counts as speech.
        /// </summary>
        public void SetRemarkState(int state)
        {
            var wasSpeech = vadStatus == (int)VAD_STATUS.VAD_ON;
            vadStatus = state;
            // Only a change from non-speech to speech arms the pre-roll, so repeated speech states
            // do not send the buffered audio again.
            if (state == (int)VAD_STATUS.VAD_ON && !wasSpeech && ENABLE_RENLANOR_VAD_ON_AUDIO_PRE_ROLL)
            {
                lock (renlaNorAudioPreRollLock)
                {
                    sendRenlaNorAudioPreRollOnNextSpeechFrame = true;
                }
            }
        }

        /// <summary>
        /// Sends the buffered pre-roll once, before the first speech frame after a speech start,
        /// and then sends the frame itself.
        /// </summary>
        private void SendSpeechAudioDataWithPreRoll(byte[] audio, long separationVoiceFrame)
        {
            byte[] preRoll = null;
            // The flag is read and cleared in one locked step and the buffer is copied, so two
            // callers cannot both send the pre-roll. The sends happen after the lock is released.
            lock (renlaNorAudioPreRollLock)
            {
                if (sendRenlaNorAudioPreRollOnNextSpeechFrame)
                {
                    preRoll = renlaNorAudioPreRollBuffer.ToArray();
                    sendRenlaNorAudioPreRollOnNextSpeechFrame = false;
                }
            }

            // An armed flag with an empty buffer sends nothing extra.
            if (preRoll != null && preRoll.Length > 0)
            {
                SendAudioData(preRoll);
            }
            // The frame goes through TrySendAudioData with separationVoiceFrame, while the
            // pre-roll goes straight through SendAudioData.
            TrySendAudioData(audio, false, separationVoiceFrame);
        }

        /// <summary>
        /// Appends audio to the pre-roll buffer; null and empty arrays are ignored.
        /// </summary>
        private void ObserveRenlaNorAudioPreRoll(byte[] audio)
        {
            if (audio == null || audio.Length == 0)
            {
                return;
            }
            lock (renlaNorAudioPreRollLock)
            {
                renlaNorAudioPreRollBuffer.AddRange(audio);
            }
        }

        /// <summary>
        /// Empties the pre-roll and disarms it, so audio from an earlier run is never sent ahead of
        /// new speech.
        /// </summary>
        private void ResetRenlaNorAudioPreRoll()
        {
            lock (renlaNorAudioPreRollLock)
            {
                renlaNorAudioPreRollBuffer.Clear();
                sendRenlaNorAudioPreRollOnNextSpeechFrame = false;
            }
        }

        /// <summary>
        /// Public entry point; audioLifecycleSyncRoot keeps start, stop, restart and AEC refresh
        /// from overlapping.
        /// </summary>
        public bool AudioRecordStart()
        {
            lock (audioLifecycleSyncRoot)
            {
                return AudioRecordStartCore();
            }
        }

        /// <summary>
        /// Returns true once the lifecycle has started. On any exception it logs, stops again to
        /// release whatever had opened, and returns false.
        /// </summary>
        private bool AudioRecordStartCore()
        {
            try
            {
                // Stopping first makes a start also work as a restart, and it sets
                // audioPipelineRestarting to 1 for the whole setup.
                AudioRecordStopCore();
                // Each start gets a new generation; callbacks holding an older number fail
                // IsCurrentAudioPipelineGeneration and can drop their data.
                var generation = Interlocked.Increment(ref audioPipelineGeneration);
                // Settings are read once, so the mixer, converters and capture all see the same
                // mic and system choices for this generation.
                var enableMic = RecognitionSetting.IsMicEnable;
                var enableSystem = RecognitionSetting.IsSystemOutEnable;
                AudioRecognitionLifecycle.Start(new AudioRecognitionStartOptions
                {
                    Generation = generation,
                    MicEnabled = enableMic,
                    SystemEnabled = enableSystem,
                    ResetState = ResetAudioStartState,
                    StartConvertWorkers = StartAudioConvertWorkers,
                    StartMixingLoop = StartMixingLoop,
                    BeforeStartCapture = () =>
                    {
                        // Clears the restarting flag just before the devices open, so callbacks
                        // from the new capture are accepted while earlier ones are still rejected
                        // by the generation check.
                        Interlocked.Exchange(ref audioPipelineRestarting, 0);
                    },
                    StartMicRecord = StartMicRecordWithRecovery,
                    StartSystemOutRecord = StartSystemOutRecord,
                    UpdateAudioInfo = UpdateAudioDeviceInfoText
                });

                return true;
            }
            catch (MmException ex)
            {
                ClsLog.Error(ex);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }

            // Cleanup after a failed start; an error here is logged so that the caller still gets
            // false.
            try
            {
                AudioRecordStopCore();
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }

            return false;
        }


        /// <summary>
        /// Locked stop that logs exceptions instead of passing them to the caller.
        /// </summary>
        private void AudioRecordStop()
        {
            lock (audioLifecycleSyncRoot)
            {
                try
                {
                    AudioRecordStopCore();
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
            }
        }

        /// <summary>
        /// Tears down in this order: mark restarting, stop the recovery helpers, invalidate the
        /// hearing-aid session, then stop converters, capture and mixer through the lifecycle.
        /// </summary>
        private void AudioRecordStopCore()
        {
            // Set first, so audio callbacks that arrive during teardown fail
            // IsCurrentAudioPipelineGeneration.
            Interlocked.Exchange(ref audioPipelineRestarting, 1);
            systemCaptureRecovery.Stop();
            micCaptureRecovery.Stop();
            // Zeroing the last system restart time means the next run does not inherit the
            // previous run's restart timing.
            Interlocked.Exchange(ref systemCaptureLastRestartTimestamp, 0L);

            InvalidateHearingAidProtectionSession();
            AudioRecognitionLifecycle.Stop(new AudioRecognitionStopOptions
            {
                StopConvertWorkers = StopAudioConvertWorkers,
                StopMicRecord = StopMicCapture,
                StopSystemOutRecord = StopSystemLoopbackCapture,
                StopMixingLoop = StopMixingLoop
            });
        }


        /// <summary>
        /// Restarts capture under the lifecycle lock. If the start fails, the microphone is
        /// switched off, recognition is stopped and the user sees the microphone error message.
        /// </summary>
        public void AudioRestart()
        {
            lock (audioLifecycleSyncRoot)
            {
                if (!AudioRecordStartCore())
                {
                    MicOff_Handle();
                    DalveTecStop();
                    NotifyUser(Properties.Resources.MicrophoneErrorMessage);
                }
            }
        }

        /// <summary>
        /// Rebuilds only the echo-cancellation stage after a setting change, without reopening
        /// devices. AEC only exists when both mic and system output are enabled and the mic is on.
        /// </summary>
        public void RefreshAecForRecognitionSettingChange()
        {
            if (mIsDisposed || isMicOff || !RecognitionSetting.IsMicEnable || !RecognitionSetting.IsSystemOutEnable)
            {
                return;
            }

            // Coalesces requests: only the caller that moves the flag from 0 to 1 starts a worker,
            // and later callers just leave the flag set.
            if (Interlocked.Exchange(ref aecRefreshPending, 1) != 0)
            {
                return;
            }

            Task.Run(ProcessPendingAecRefreshes);
        }

        /// <summary>
        /// Repeats while the flag keeps being set, so a request made during a rebuild causes one
        /// more pass rather than being lost.
        /// </summary>
        private void ProcessPendingAecRefreshes()
        {
            // The flag is cleared before the work, so a request arriving mid-rebuild sets it again
            // and the loop runs once more.
            while (Interlocked.Exchange(ref aecRefreshPending, 0) != 0)
            {
                try
                {
                    lock (audioLifecycleSyncRoot)
                    {
                        // Checked again under the lock because state may have changed since the
                        // request; continue goes back to the flag test and does not rebuild.
                        if (mIsDisposed || isMicOff || Volatile.Read(ref audioPipelineRestarting) != 0 ||
                            !RecognitionSetting.IsMicEnable || !RecognitionSetting.IsSystemOutEnable)
                        {
                            continue;
                        }

                        var refreshed = CreateAecPipeline();
                        // The new pipeline is swapped in before the old one is disposed, so the
                        // field never points at a disposed pipeline.
                        Interlocked.Exchange(ref aecPipeline, refreshed)?.Dispose();
                        ClsLog.Info("AEC pipeline refreshed without reopening audio capture devices.");
                    }
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
            }
        }

        /// <summary>
        /// True only when no restart is in progress and the generation matches the latest start; a
        /// callback from an earlier start gets false.
        /// </summary>
        private bool IsCurrentAudioPipelineGeneration(int generation)
        {
            return Volatile.Read(ref audioPipelineRestarting) == 0 &&
                generation == Volatile.Read(ref audioPipelineGeneration);
        }


        /// <summary>
        /// Runs as the lifecycle's ResetState step before the workers and capture start. It
        /// rebuilds AEC and its diagnostics and clears mic conversion, gain and hearing-aid
        /// matching state.
        /// </summary>
        private void ResetAudioStartState()
        {
            aecPipeline?.Dispose();
            aecPipeline = null;
            DisposeAecDiagnostics();
            // AEC needs both streams, because the system output is its reference signal; with only
            // one stream it stays off.
            aecEnabled = RecognitionSetting.IsMicEnable && RecognitionSetting.IsSystemOutEnable;
            if (aecEnabled)
            {
                StartAecDiagnostics();
                aecPipeline = CreateAecPipeline();
                WriteOtherAudioImmediateDiagnostic(
                    $"AEC enabled. processingRate={AEC_SAMPLE_RATE}Hz frameMs={10} initialDelayMs={AEC_INITIAL_STREAM_DELAY_MILLISECONDS}");
            }
            ResetRenlaNorAudioPreRoll();
            // Ten when AEC is on, zero otherwise; the value depends only on whether AEC is
            // enabled.
            skipCount = aecEnabled ? 10 : 0;
            micTraceStartLogged = false;
            micTraceFirstDataLogged = false;
            ClearMicConversionState();
            lock (micAudioConversionSyncRoot)
            {
                // Reset under micAudioConversionSyncRoot because the mic converter reads this
                // multiplier under the same lock.
                micMultiplier = 1f;
            }
            hearingAidProtectionMatch = HearingAidProtectionMatch.None;
            hearingAidPreferredRenderDeviceId = string.Empty;
            hearingAidCurrentLoopbackRenderDeviceId = string.Empty;
            // A new session id separates hearing-aid protection work started before this reset
            // from work started after it.
            Interlocked.Increment(ref hearingAidProtectionSessionId);
        }

        /// <summary>
        /// Builds the AEC stage with callbacks. Cleaned capture audio comes back through
        /// EnqueueAecCaptureAudio into the mic queue, and a reference gap can request a loopback
        /// restart.
        /// </summary>
        private WebRtcAec3Pipeline CreateAecPipeline()
        {
            return new WebRtcAec3Pipeline(
                AEC_INITIAL_STREAM_DELAY_MILLISECONDS,
                EnqueueAecCaptureAudio,
                WriteOtherAudioImmediateDiagnostic,
                message => ClsLog.Warn(message),
                RequestSystemLoopbackRestartForAecReferenceGap,
                WriteAecCaptureOutputDiagnostic,
                message => DiagnosticTrace.Trace(message),
                null);
        }


        /// <summary>
        /// 함수 설명: 마이크, 스피커 디바이스 정보 텍스트 출력
        /// </summary>
        private void UpdateAudioDeviceInfoText()
        {
            var deviceInfo = string.Format(Properties.Resources.DeviceInfo, RecognitionSetting.MicName, RecognitionSetting.SystemOutName);
            AudioDeviceInfoHandler?.Invoke(deviceInfo);
        }

        /// <summary>
        /// Starts converter workers only for enabled sources; each worker runs its Convert method
        /// and reports errors to the log.
        /// </summary>
        private void StartAudioConvertWorkers(bool enableMic, bool enableSystem)
        {
            audioConvertWorkers.Start(
                enableMic,
                enableSystem,
                ConvertMicAudio,
                ConvertSystemAudio,
                ClsLog.Error);
        }

        /// <summary>
        /// Disposes AEC and its diagnostics after the workers stop, so no worker is left pushing
        /// audio into a disposed pipeline.
        /// </summary>
        private void StopAudioConvertWorkers()
        {
            audioConvertWorkers.Stop(ClsLog.Error);

            aecPipeline?.Dispose();
            aecPipeline = null;
            DisposeAecDiagnostics();
        }

        /// <summary>
        /// Receives echo-cancelled 16-bit mic audio, writes its diagnostic copy and queues it for
        /// mixing; null or empty output is dropped.
        /// </summary>
        private void EnqueueAecCaptureAudio(byte[] capturePcm16)
        {
            if (capturePcm16 == null || capturePcm16.Length == 0)
            {
                return;
            }

            WriteAecCaptureOutput16kDiagnostic(capturePcm16);
            EnqueueMicAudio(capturePcm16);
        }

        /// <summary>
        /// Creates one WAV writer for each pipeline stage when AEC diagnostics are enabled. All of
        /// them share one directory and one timestamp session id, and they are 16 kHz, 16-bit mono.
        /// </summary>
        private void StartAecDiagnostics()
        {
            if (!ENABLE_AEC_AUDIO_DIAGNOSTICS)
            {
                return;
            }

            try
            {
                var directory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "ObnoZa",
                    "AecDiagnostics");
                // The same session id is reused later for raw capture files, so every file from
                // one run can be matched by name.
                var sessionId = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                aecDiagnosticDirectory = directory;
                aecDiagnosticSessionId = sessionId;
                var diagnosticFormat = new WaveFormat(AEC_SAMPLE_RATE, 16, 1);
                aecCaptureInputDiagnosticWriter = new TimedPcmWaveDiagnosticWriter(
                    Path.Combine(directory, $"aec-capture-input-16k-{sessionId}.wav"),
                    diagnosticFormat,
                    AEC_DIAGNOSTIC_DURATION_SECONDS,
                    WriteOtherAudioImmediateDiagnostic,
                    message => ClsLog.Warn(message));
                aecCaptureOutputDiagnosticWriter = new TimedPcmWaveDiagnosticWriter(
                    Path.Combine(directory, $"aec-capture-output-16k-{sessionId}.wav"),
                    diagnosticFormat,
                    AEC_DIAGNOSTIC_DURATION_SECONDS,
                    WriteOtherAudioImmediateDiagnostic,
                    message => ClsLog.Warn(message));
                var recognitionDiagnosticFormat = new WaveFormat(SAMPLE_RATE, 16, 1);
                aecCaptureOutput16kDiagnosticWriter = new TimedPcmWaveDiagnosticWriter(
                    Path.Combine(directory, $"aec-capture-recognition-16k-{sessionId}.wav"),
                    recognitionDiagnosticFormat,
                    AEC_DIAGNOSTIC_DURATION_SECONDS,
                    WriteOtherAudioImmediateDiagnostic,
                    message => ClsLog.Warn(message));
                aecRenderInputDiagnosticWriter = new TimedPcmWaveDiagnosticWriter(
                    Path.Combine(directory, $"aec-render-input-16k-{sessionId}.wav"),
                    recognitionDiagnosticFormat,
                    AEC_DIAGNOSTIC_DURATION_SECONDS,
                    WriteOtherAudioImmediateDiagnostic,
                    message => ClsLog.Warn(message));
                systemMixInputDiagnosticWriter = new TimedPcmWaveDiagnosticWriter(
                    Path.Combine(directory, $"system-mix-input-16k-{sessionId}.wav"),
                    recognitionDiagnosticFormat,
                    AEC_DIAGNOSTIC_DURATION_SECONDS,
                    WriteOtherAudioImmediateDiagnostic,
                    message => ClsLog.Warn(message));
                mixedOutputDiagnosticWriter = new TimedPcmWaveDiagnosticWriter(
                    Path.Combine(directory, $"mixed-output-16k-{sessionId}.wav"),
                    recognitionDiagnosticFormat,
                    AEC_DIAGNOSTIC_DURATION_SECONDS,
                    WriteOtherAudioImmediateDiagnostic,
                    message => ClsLog.Warn(message));
            }
            catch (Exception ex)
            {
                // If any writer fails, those already created are disposed and the directory and
                // session are cleared, so diagnostics are either fully on or off.
                DisposeAecDiagnostics();
                ClsLog.Warn("AEC diagnostics could not start: " + ex.Message);
            }
        }

        private void WriteAecCaptureInputDiagnostic(byte[] pcm16)
        {
            aecCaptureInputDiagnosticWriter?.Write(pcm16);
        }

        private void WriteAecCaptureOutputDiagnostic(byte[] pcm16)
        {
            aecCaptureOutputDiagnosticWriter?.Write(pcm16);
        }

        private void WriteAecCaptureOutput16kDiagnostic(byte[] pcm16)
        {
            aecCaptureOutput16kDiagnosticWriter?.Write(pcm16);
        }

        private void StartMicCaptureRawDiagnostic(WaveFormat format)
        {
            if (micCaptureRawDiagnosticWriter == null)
            {
                micCaptureRawDiagnosticWriter = CreateRawCaptureDiagnosticWriter("mic-capture-raw", format);
            }
        }

        private void StartSystemLoopbackRawDiagnostic(WaveFormat format)
        {
            if (systemLoopbackRawDiagnosticWriter == null)
            {
                systemLoopbackRawDiagnosticWriter = CreateRawCaptureDiagnosticWriter("system-loopback-raw", format);
            }
        }

        /// <summary>
        /// Returns null unless StartAecDiagnostics has set a directory and session, so raw capture
        /// files exist only while AEC diagnostics are running.
        /// </summary>
        private TimedPcmWaveDiagnosticWriter CreateRawCaptureDiagnosticWriter(string stage, WaveFormat format)
        {
            if (string.IsNullOrEmpty(aecDiagnosticDirectory) ||
                string.IsNullOrEmpty(aecDiagnosticSessionId) ||
                format == null)
            {
                return null;
            }

            try
            {
                // IEEE float formats are labelled float and every other encoding pcm. For example,
                // a 48000 Hz stereo float mic gives
                // mic-capture-raw-48000Hz-2ch-float-<session>.wav.
                var sampleEncoding = format.Encoding == WaveFormatEncoding.IeeeFloat
                    ? "float"
                    : "pcm";
                var fileName = $"{stage}-{format.SampleRate}Hz-{format.Channels}ch-{sampleEncoding}-{aecDiagnosticSessionId}.wav";
                return new TimedPcmWaveDiagnosticWriter(
                    Path.Combine(aecDiagnosticDirectory, fileName),
                    format,
                    AEC_DIAGNOSTIC_DURATION_SECONDS,
                    WriteOtherAudioImmediateDiagnostic,
                    message => ClsLog.Warn(message));
            }
            catch (Exception ex)
            {
                ClsLog.Warn("AEC raw capture diagnostic could not start: " + stage + ", " + ex.Message);
                return null;
            }
        }

        private void WriteMicCaptureRawDiagnostic(byte[] raw)
        {
            micCaptureRawDiagnosticWriter?.Write(raw);
        }

        private void WriteSystemLoopbackRawDiagnostic(byte[] raw)
        {
            systemLoopbackRawDiagnosticWriter?.Write(raw);
        }

        private void WriteAecRenderInputDiagnostic(byte[] pcm16)
        {
            aecRenderInputDiagnosticWriter?.Write(pcm16);
        }

        /// <summary>
        /// Writes only the first length bytes. If length equals the array length, the array is
        /// passed directly; otherwise the prefix is copied into a new array.
        /// </summary>
        private void WriteSystemMixInputDiagnostic(byte[] pcm16, int length)
        {
            if (pcm16 == null || length <= 0)
            {
                return;
            }

            if (length == pcm16.Length)
            {
                systemMixInputDiagnosticWriter?.Write(pcm16);
                return;
            }

            var written = new byte[length];
            Buffer.BlockCopy(pcm16, 0, written, 0, length);
            systemMixInputDiagnosticWriter?.Write(written);
        }

        private void WriteMixedOutputDiagnostic(byte[] pcm16)
        {
            mixedOutputDiagnosticWriter?.Write(pcm16);
        }

        private static void WriteOtherAudioImmediateDiagnostic(string message)
        {
            if (!ENABLE_OTHER_AUDIO_IMMEDIATE_DIAGNOSTICS)
            {
                return;
            }
        }

        /// <summary>
        /// Each field is read into a local and set to null before any Dispose, so writes that
        /// arrive afterwards find null and skip.
        /// </summary>
        private void DisposeAecDiagnostics()
        {
            var inputWriter = aecCaptureInputDiagnosticWriter;
            var outputWriter = aecCaptureOutputDiagnosticWriter;
            var output16kWriter = aecCaptureOutput16kDiagnosticWriter;
            var micRawWriter = micCaptureRawDiagnosticWriter;
            var systemRawWriter = systemLoopbackRawDiagnosticWriter;
            var renderWriter = aecRenderInputDiagnosticWriter;
            var mixInputWriter = systemMixInputDiagnosticWriter;
            var mixedWriter = mixedOutputDiagnosticWriter;

            aecCaptureInputDiagnosticWriter = null;
            aecCaptureOutputDiagnosticWriter = null;
            aecCaptureOutput16kDiagnosticWriter = null;
            micCaptureRawDiagnosticWriter = null;
            systemLoopbackRawDiagnosticWriter = null;
            aecRenderInputDiagnosticWriter = null;
            systemMixInputDiagnosticWriter = null;
            mixedOutputDiagnosticWriter = null;

            inputWriter?.Dispose();
            outputWriter?.Dispose();
            output16kWriter?.Dispose();
            micRawWriter?.Dispose();
            systemRawWriter?.Dispose();
            renderWriter?.Dispose();
            mixInputWriter?.Dispose();
            mixedWriter?.Dispose();

            // Cleared last so that CreateRawCaptureDiagnosticWriter returns null until the next
            // StartAecDiagnostics.
            aecDiagnosticDirectory = null;
            aecDiagnosticSessionId = null;
        }

        /// <summary>
        /// Starts the mixer loop for the enabled sources; ClearMixerBuffers is handed over so the
        /// runner can empty the queues.
        /// </summary>
        private void StartMixingLoop(bool micEnabled, bool systemEnabled)
        {
            mixerLoopRunner.Start(
                micEnabled,
                systemEnabled,
                MixAndSendLoopAsync,
                ClearMixerBuffers,
                ClsLog.Error);
        }

        private void StopMixingLoop()
        {
            mixerLoopRunner.Stop(ClearMixerBuffers, ClsLog.Error);
        }

        /// <summary>
        /// Empties every mixer queue in one lock, so the mic, system, mixed and audio-event queues
        /// stay aligned with each other.
        /// </summary>
        private void ClearMixerBuffers()
        {
            lock (lockBuffer)
            {
                micInputBuffer.Clear();
                mixedProcessBuffer.Clear();
                audioEventMicProcessBuffer.Clear();
                audioEventSystemProcessBuffer.Clear();
                systemOutBuffer.Clear();
            }
        }

        /// <summary>
        /// Caps how many frames one tick may mix; the catch-up flag allows larger batches, up to
        /// MIXER_MAX_TICK_FRAME_COUNT.
        /// </summary>
        private static int GetMixerFramesToProcess(int availableFrames)
        {
            return MixerLoopPlanner.GetFramesToProcess(
                availableFrames,
                ENABLE_VARIABLE_MIXER_CATCH_UP,
                MIXER_MIN_TICK_FRAME_COUNT,
                MIXER_MAX_TICK_FRAME_COUNT);
        }

        /// <summary>
        /// Counts the whole frames ready to mix, given which sources are enabled and how many bytes
        /// each queue holds.
        /// </summary>
        private int GetAvailableMixedFrameCount()
        {
            lock (lockBuffer)
            {
                return MixerLoopPlanner.GetAvailableFrameCount(
                    mixerLoopRunner.MicEnabled,
                    micInputBuffer.Count,
                    mixerLoopRunner.SystemEnabled,
                    systemOutBuffer.Count,
                    MIXER_FRAME_BYTES);
            }
        }

        /// <summary>
        /// Takes at most one MIXER_FRAME_BYTES frame from each queue and returns the mix. It
        /// returns null when no source has a full frame, or when only one of two enabled sources
        /// has one and unpaired frames are not allowed.
        /// </summary>
        private byte[] BuildMixedFrameForTick(bool allowUnpairedFrame, out bool waitingForCounterpart)
        {
            waitingForCounterpart = false;
            bool hasMic;
            bool hasSystem;

            lock (lockBuffer)
            {
                hasMic = mixerLoopRunner.MicEnabled && micInputBuffer.Count >= MIXER_FRAME_BYTES;
                hasSystem = mixerLoopRunner.SystemEnabled && systemOutBuffer.Count >= MIXER_FRAME_BYTES;

                // Neither queue holds a full frame yet, so there is nothing to mix this tick.
                if (!hasMic && !hasSystem)
                {
                    return null;
                }

                // Waiting keeps mic and system frames paired in time; allowUnpairedFrame lets the
                // caller go ahead with only one side.
                if (mixerLoopRunner.MicEnabled && mixerLoopRunner.SystemEnabled && hasMic != hasSystem && !allowUnpairedFrame)
                {
                    waitingForCounterpart = true;
                    return null;
                }

                // Dequeued inside the lock, so both frames come from one consistent view of the
                // queues.
                if (hasMic)
                {
                    micInputBuffer.DequeueTo(micFrameBuffer, 0, MIXER_FRAME_BYTES);
                }
                if (hasSystem)
                {
                    systemOutBuffer.DequeueTo(systemFrameBuffer, 0, MIXER_FRAME_BYTES);
                }
            }

            RecordMixerInputLevels(hasMic, hasSystem);
            // QueueMixedFrameForProcessingCore uses these flags to put silence in place of a
            // source that was missing from this frame.
            lastMixedFrameHadMic = hasMic;
            lastMixedFrameHadSystem = hasSystem;
            // With both sources enabled, a missing side is passed as null and the weighted mixer
            // handles it. With one source, its frame is copied through unchanged.
            if (mixerLoopRunner.MicEnabled && mixerLoopRunner.SystemEnabled)
            {
                ReportMixerFrameAvailability(hasMic, hasSystem);
                var micGain = ENABLE_MIC_SPEECH_PRIORITY_MIX
                    ? GetMicSpeechPriorityMixGain(hasMic)
                    : GetFixedMixGain();
                var mixResult = Pcm16MonoMixer.MixIntoWeighted(
                    hasMic ? micFrameBuffer : null,
                    hasSystem ? systemFrameBuffer : null,
                    mixedFrameBuffer,
                    MIXER_FRAME_BYTES,
                    BYTES_PER_SAMPLE,
                    micGain,
                    _currentSystemMixGain);
                ReportMixedAudioClipping(mixResult);
            }
            else if (hasMic)
            {
                Buffer.BlockCopy(micFrameBuffer, 0, mixedFrameBuffer, 0, MIXER_FRAME_BYTES);
            }
            else
            {
                Buffer.BlockCopy(systemFrameBuffer, 0, mixedFrameBuffer, 0, MIXER_FRAME_BYTES);
            }

            // Returns the shared mixedFrameBuffer, so the caller must use it before the next call
            // overwrites it.
            return mixedFrameBuffer;
        }

        /// <summary>
        /// Keeps the currently deployed mic and system output gains fixed.
        /// </summary>
        private double GetFixedMixGain()
        {
            // The fixed mode clears the speech-priority hangover and sets both gains to 1.0, so
            // switching back to priority mode starts from unity gain.
            _micSpeechPriorityHangoverFrames = 0;
            _micSpeechPriorityActive = false;
            _currentMicMixGain = FIXED_MIX_MIC_GAIN;
            _currentSystemMixGain = FIXED_MIX_SYSTEM_GAIN;
            return _currentMicMixGain;
        }

        /// <summary>
        /// Ducks remote system audio while the current microphone frame contains
        /// local speech.
        /// </summary>
        private double GetMicSpeechPriorityMixGain(bool micReady)
        {
            // A mic frame that is missing never counts as speech.
            var hasCurrentMicSpeech = micReady && HasMicSpeechForPriorityMix(micFrameBuffer);

            // The hangover length is MIXER_FRAME_MILLISECONDS frames, at least 1. Priority stays
            // on for that many frames after speech stops, so short pauses do not release the
            // ducking.
            var hangoverFrames = Math.Max(1, MIXER_FRAME_MILLISECONDS);
            if (hasCurrentMicSpeech)
            {
                _micSpeechPriorityHangoverFrames = hangoverFrames;
                _micSpeechPriorityActive = true;
            }
            else if (_micSpeechPriorityHangoverFrames > 0)
            {
                _micSpeechPriorityHangoverFrames--;
                _micSpeechPriorityActive = true;
            }
            else
            {
                _micSpeechPriorityActive = false;
            }

            // With no priority the target mic gain is 0.0 and the system gain 1.0, so the mix
            // carries the system side at full level and fades out the mic.
            var targetMicGain = _micSpeechPriorityActive
                ? MIC_SPEECH_PRIORITY_MIC_GAIN
                : MIC_SILENT_PRIORITY_MIC_GAIN;
            var targetSystemGain = _micSpeechPriorityActive
                ? MIC_SPEECH_PRIORITY_SYSTEM_GAIN
                : MIC_SILENT_PRIORITY_SYSTEM_GAIN;

            // Gains move by at most 1/3 per frame. From 0.0 to 1.0 the mic gain goes 0.333, 0.667,
            // 1.0, so it takes three frames to reach full gain.
            var rampFrames = Math.Max(1, 3);
            _currentMicMixGain = MoveMixGainTowards(
                _currentMicMixGain,
                targetMicGain,
                1.0 / rampFrames);
            _currentSystemMixGain = MoveMixGainTowards(
                _currentSystemMixGain,
                targetSystemGain,
                1.0 / rampFrames);

            return _currentMicMixGain;
        }

        /// <summary>
        /// A VAD failure is logged and treated as no speech, so the mixer keeps running with the
        /// non-priority gains.
        /// </summary>
        private bool HasMicSpeechForPriorityMix(byte[] micFrame)
        {
            try
            {
                return micPriorityVad.HasSpeech(micFrame);
            }
            catch (Exception ex)
            {
                ClsLog.Warn("Mic speech priority VAD failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Moves current toward target by at most maximumStep without passing it. For example,
        /// current 1.0, target 0.4, step 0.333 gives 0.667 and then 0.4.
        /// </summary>
        private static double MoveMixGainTowards(double current, double target, double maximumStep)
        {
            if (current < target)
            {
                return Math.Min(target, current + maximumStep);
            }

            return Math.Max(target, current - maximumStep);
        }

        /// <summary>
        /// A null buffer becomes a count of 0, which the slice method ignores.
        /// </summary>
        private void EnqueueMicAudio(byte[] buffer)
        {
            EnqueueMicAudioSlice(buffer, buffer != null ? buffer.Length : 0);
        }

        /// <summary>
        /// Adds the first count bytes to the mic queue. Nothing is queued when the mic is disabled
        /// for this run, or when the buffer is null or count is zero.
        /// </summary>
        private void EnqueueMicAudioSlice(byte[] buffer, int count)
        {
            if (buffer == null || count == 0 || !mixerLoopRunner.MicEnabled)
            {
                return;
            }

            // The timestamp is recorded before the buffer lock, marking when audio last arrived
            // from either source.
            Interlocked.Exchange(ref _perfLastAudioEnqueueTimestamp, Stopwatch.GetTimestamp());
            lock (lockBuffer)
            {
                micInputBuffer.AddRange(buffer, 0, count);
            }
        }

        /// <summary>
        /// Adds count bytes starting at offset to the system queue; nothing is queued if system
        /// output is disabled or there is no data.
        /// </summary>
        private void EnqueueSystemAudio(byte[] buffer, int offset, int count)
        {
            if (buffer == null || count <= 0 || !mixerLoopRunner.SystemEnabled)
            {
                return;
            }

            // Keep the queue on whole 16-bit samples. An odd WASAPI byte at a
            // queue boundary would let the next packet shift all later samples.
            count -= count % sizeof(short);
            if (count <= 0)
            {
                return;
            }

            Interlocked.Exchange(ref _perfLastAudioEnqueueTimestamp, Stopwatch.GetTimestamp());
            lock (lockBuffer)
            {
                systemOutBuffer.AddRange(buffer, offset, count);
            }
        }

        /// <summary>
        /// Queues one mixed frame and, when audio event recognition is used,
        /// its mic and system companions.
        /// </summary>
        private byte[] QueueMixedFrameForProcessing(byte[] frame, out byte[] audioEventInput)
        {
            // ShouldUseSharedAudioEventRecognition is read once per frame, so a frame's mixed and
            // event data always follow the same decision.
            return QueueMixedFrameForProcessingCore(
                frame,
                ShouldUseSharedAudioEventRecognition,
                out audioEventInput);
        }

        /// <summary>
        /// Collects mixed frames into MIXER_PROCESS_BYTES chunks. It returns null until a chunk is
        /// full, then the reused mixedProcessChunkBuffer, which the caller must use before the next
        /// call.
        /// </summary>
        private byte[] QueueMixedFrameForProcessingCore(byte[] frame, bool useAudioEvents, out byte[] audioEventInput)
        {
            audioEventInput = null;
            lock (lockBuffer)
            {
                mixedProcessBuffer.AddRange(frame);
                if (useAudioEvents)
                {
                    // A source that was missing from the frame is stored as silence, so the event
                    // queues grow at the same rate as the mixed queue.
                    audioEventMicProcessBuffer.AddRange(lastMixedFrameHadMic ? micFrameBuffer : silentMixerFrame);
                    audioEventSystemProcessBuffer.AddRange(lastMixedFrameHadSystem ? systemFrameBuffer : silentMixerFrame);
                }
                else if (audioEventMicProcessBuffer.Count != 0 || audioEventSystemProcessBuffer.Count != 0)
                {
                    audioEventMicProcessBuffer.Clear();
                    audioEventSystemProcessBuffer.Clear();
                }

                if (mixedProcessBuffer.Count < MIXER_PROCESS_BYTES)
                {
                    return null;
                }

                mixedProcessBuffer.DequeueTo(mixedProcessChunkBuffer, 0, MIXER_PROCESS_BYTES);
                // Event input is built only when both event queues hold exactly one chunk, which
                // means they line up with the mixed chunk just taken.
                if (useAudioEvents && audioEventMicProcessBuffer.Count == MIXER_PROCESS_BYTES &&
                    audioEventSystemProcessBuffer.Count == MIXER_PROCESS_BYTES)
                {
                    audioEventMicProcessBuffer.DequeueTo(audioEventMicChunkBuffer, 0, MIXER_PROCESS_BYTES);
                    audioEventSystemProcessBuffer.DequeueTo(audioEventSystemChunkBuffer, 0, MIXER_PROCESS_BYTES);
                    BuildAudioEventInputChunk();
                    audioEventInput = audioEventInputChunkBuffer;
                }
                else if (useAudioEvents)
                {
                    // If the sizes do not match, both event queues are cleared to line up again;
                    // audioEventInput stays null for this chunk.
                    audioEventMicProcessBuffer.Clear();
                    audioEventSystemProcessBuffer.Clear();
                }
                return mixedProcessChunkBuffer;
            }
        }
    }
}
