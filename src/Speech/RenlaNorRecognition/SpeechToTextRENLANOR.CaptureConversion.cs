/*
 * Drives the capture side of a streaming recognizer. It restarts microphone and loopback capture
 * under the audio lifecycle lock, converts raw capture packets through buffered resamplers, and
 * routes the result either to echo cancellation or straight to the send queues. Every capture
 * callback and restart carries an audio pipeline generation, and packets or requests from an older
 * generation are dropped. A separate hearing-aid session counter lets delayed render-device
 * rechecks abandon themselves. Bytes actually written to the recognizer are appended to a
 * sent-audio timeline under sentAudioTimelineLock, results are rebased across recognizer restarts,
 * finals wait for the matching write, and GetAudio cuts exact byte ranges from that timeline.
 */
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Utils;
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Reactive;
using ZalreLia.Audio.Capture;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Audio.Processing;
using ZalreLia.Speech.Streaming;

namespace ZalreLia.Speech.RenlaNorRecognition
{
    internal partial class SpeechToTextRENLANOR : IDisposable
    {
        /// <summary>
        /// 重启麦克风采集。成功或当前不应启动麦克风时返回 true；启动失败返回 false。
        /// </summary>
        /// <returns>true=成功（或代数已变、未启用）；false=启动失败</returns>
        private bool RestartMicCapture(int generation)
        {
            // Holding the lifecycle lock keeps the stop, reset and start below from interleaving
            // with another restart or with the hearing-aid loopback restart, which takes this same
            // lock.
            lock (audioLifecycleSyncRoot)
            {
                // A restart requested by an older pipeline generation, or while the mic is
                // disabled, counts as success, so the caller does not treat it as a failed start.
                if (!IsCurrentAudioPipelineGeneration(generation) || !RecognitionSetting.IsMicEnable)
                {
                    return true;
                }

                try
                {
                    // The order matters. The old session is stopped before the echo canceller is
                    // reset, so no packet from it reaches the freshly reset state, and only then
                    // is a new session started for the same generation.
                    StopMicCapture();
                    aecPipeline?.Reset();
                    StartMicRecord(generation);

                    // A null session after StartMicRecord is treated as a failed start even though
                    // nothing was thrown.
                    if (micCaptureSession == null)
                    {
                        return false;
                    }

                    // When loopback capture is expected as well, a loopback restart is requested
                    // once the mic is back, tagged with a reason string for the logs.
                    if (systemCaptureExpected)
                    {
                        RequestSystemLoopbackRestart("microphone-restarted");
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    // A throw part way through may leave a half-built session, so stopping again
                    // returns capture to a stopped state before false is reported.
                    StopMicCapture();
                    Infrastructure.Logging.ClsLog.Warn($"Microphone capture restart failed: {ex}");
                    return false;
                }
            }
        }

        private static void WriteSystemLoopbackException(string stage, Exception ex)
        {
        }

        /// <summary>
        /// 清理麦克风音频转换相关状态。
        /// </summary>
        private void ClearMicConversionState()
        {
            // This takes the same lock as ConvertMicAudio, so the three fields are cleared
            // together between packets and never while a packet is being converted.
            lock (micAudioConversionSyncRoot)
            {
                micBufferSteamer = null;
                micResampler = null;
                micByteBuffer = null;
            }
        }

        /// <summary>
        /// Disposes the loopback session and drops its conversion chains. Clearing the current
        /// loopback render ID means the next hearing-aid recheck sees no bound endpoint, so its
        /// endpointChanged stays false until a capture records one again.
        /// </summary>
        private void ClearSystemCaptureState()
        {
            systemCaptureSession?.Dispose();
            systemCaptureSession = null;
            ClearSystemConversionState();
            hearingAidCurrentLoopbackRenderDeviceId = string.Empty;
        }

        /// <summary>
        /// 清理系统音频转换相关状态。
        /// </summary>
        private void ClearSystemConversionState()
        {
            // Clears both the mix chain and the echo-cancellation render chain under the lock that
            // ConvertSystemAudio holds, so no packet is halfway through either chain while they
            // are removed.
            lock (systemAudioConversionSyncRoot)
            {
                bufferSteamer = null;
                resampler = null;
                byteBuffer = null;
                aecSystemBufferSteamer = null;
                aecSystemResampler = null;
                aecSystemByteBuffer = null;
            }
        }

        /// <summary>
        /// Bumping the session counter makes every recheck already scheduled under the old ID skip
        /// itself when it runs. Both RunHearingAidRenderRecheck and
        /// RestartSystemLoopbackCaptureForHearingAid compare against it.
        /// </summary>
        private void InvalidateHearingAidProtectionSession()
        {
            Interlocked.Increment(ref hearingAidProtectionSessionId);
            hearingAidCurrentLoopbackRenderDeviceId = string.Empty;
        }

        /// <summary>
        /// The recheck is fire-and-forget: it runs on a pool thread after the delay and carries the
        /// session ID and generation captured now. A recheck that fires after a newer session or
        /// pipeline has started therefore returns without acting. Its exceptions are logged under
        /// the phase name, and the caller never observes them.
        /// </summary>
        private void ScheduleHearingAidRenderRecheck(int sessionId, int expectedGeneration, int delayMilliseconds, string phase)
        {
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(delayMilliseconds).ConfigureAwait(false);
                    RunHearingAidRenderRecheck(sessionId, expectedGeneration, phase);
                }
                catch (Exception ex)
                {
                    Infrastructure.Logging.HearingAidProtectionLog.WriteException(phase, ex, nameof(ScheduleHearingAidRenderRecheck));
                }
            });
        }

        private void RunHearingAidRenderRecheck(int sessionId, int expectedGeneration, string phase)
        {
            try
            {
                // This first staleness check is taken without a lock, so it only filters early;
                // the restart method repeats it under both locks before changing anything.
                if (sessionId != Volatile.Read(ref hearingAidProtectionSessionId))
                {
                    Infrastructure.Logging.HearingAidProtectionLog.Write(
                        phase,
                        $"skipped staleSession sessionId={sessionId} currentSessionId={Volatile.Read(ref hearingAidProtectionSessionId)}");
                    return;
                }

                if (!IsCurrentAudioPipelineGeneration(expectedGeneration))
                {
                    Infrastructure.Logging.HearingAidProtectionLog.Write(
                        phase,
                        $"skipped staleGeneration expectedGeneration={expectedGeneration} currentGeneration={Volatile.Read(ref audioPipelineGeneration)}");
                    return;
                }

                // The match is read once into a local, so the target check and the calls below all
                // see the same object even if the field is replaced concurrently.
                HearingAidProtectionMatch protectionMatch = hearingAidProtectionMatch;
                if (protectionMatch?.IsTargetDevice != true)
                {
                    Infrastructure.Logging.HearingAidProtectionLog.Write(phase, "skipped because target hearing aid mode is not active.");
                    return;
                }

                string snapshot = HearingAidProtection.BuildProtectionSnapshot(
                    protectionMatch,
                    RecognitionSetting.Id,
                    RecognitionSetting.MicName,
                    RecognitionSetting.SystemOutId,
                    RecognitionSetting.SystemOutName,
                    hearingAidPreferredRenderDeviceId,
                    hearingAidCurrentLoopbackRenderDeviceId);
                Infrastructure.Logging.HearingAidProtectionLog.Write(phase, snapshot);

                // The resolution says which render device is preferred now, whether the configured
                // output is still active, and how that compares with the endpoint the capture is
                // bound to. The restart decision below uses only these fields.
                HearingAidRenderResolution resolution = HearingAidProtection.ResolvePreferredRenderDevice(
                    protectionMatch,
                    RecognitionSetting.SystemOutId,
                    hearingAidCurrentLoopbackRenderDeviceId);
                Infrastructure.Logging.HearingAidProtectionLog.Write(
                    phase + "-resolve",
                    $"selected='{HearingAidProtection.DescribeEndpoint(resolution.SelectedDevice)}' " +
                    $"reason='{resolution.SelectedReason ?? string.Empty}' " +
                    $"configuredActive={resolution.ConfiguredRenderDeviceIsActive} " +
                    $"loopbackChanged={resolution.LoopbackDeviceChanged} " +
                    $"sameContainer=[{resolution.SameContainerRenderSummary}] " +
                    $"activeRender=[{resolution.ActiveRenderSummary}]");

                // With no usable render device there is nothing to prefer or migrate to, and the
                // stored preference is left unchanged.
                if (resolution.SelectedDevice == null)
                {
                    return;
                }

                // 无论是否重启采集，都记住最新偏好设备（含“刚插拔走又插回”仍是同一 ID 的情况）。
                hearingAidPreferredRenderDeviceId = resolution.SelectedDevice.ID;

                // 触发重启的条件（满足其一即可）：
                // 1. 配置设备不再 active，需主动迁移。
                // 2. 采集时绑定的 endpoint 已不是当前首选，必须重启才能重新采样。
                bool configuredBecameInvalid = !resolution.ConfiguredRenderDeviceIsActive;
                // An empty current loopback ID means no capture has recorded its endpoint, so it
                // never counts as a change; only the configured device going inactive can then
                // trigger a restart. IDs compare ignoring case, so a current "ABC" and a selected
                // "abc" give no restart.
                bool endpointChanged = !string.IsNullOrWhiteSpace(hearingAidCurrentLoopbackRenderDeviceId) &&
                                       !string.Equals(resolution.SelectedDevice.ID, hearingAidCurrentLoopbackRenderDeviceId, StringComparison.OrdinalIgnoreCase);

                // The selected device matches the bound endpoint and the configured device is
                // still active, so capture is already bound correctly and is left running.
                if (!endpointChanged && !configuredBecameInvalid)
                {
                    return;
                }

                RestartSystemLoopbackCaptureForHearingAid(
                    sessionId,
                    expectedGeneration,
                    phase,
                    resolution.SelectedDevice.ID,
                    resolution.SelectedReason,
                    configuredBecameInvalid,
                    endpointChanged);
            }
            catch (Exception ex)
            {
                Infrastructure.Logging.HearingAidProtectionLog.WriteException(phase, ex, nameof(RunHearingAidRenderRecheck));
            }
        }

        private void RestartSystemLoopbackCaptureForHearingAid(
            int sessionId,
            int expectedGeneration,
            string phase,
            string nextRenderDeviceId,
            string selectionReason,
            bool configuredBecameInvalid,
            bool endpointChanged)
        {
            // Locks are taken hearing-aid first, then lifecycle. RestartMicCapture takes only the
            // lifecycle lock, so the two paths never wait on each other in reverse order.
            lock (hearingAidProtectionSyncRoot)
            {
                lock (audioLifecycleSyncRoot)
                {
                    try
                    {
                        // The staleness check is repeated under both locks, because the session or
                        // generation may have moved on during the delay or after the unlocked
                        // check.
                        if (sessionId != Volatile.Read(ref hearingAidProtectionSessionId) ||
                            !IsCurrentAudioPipelineGeneration(expectedGeneration))
                        {
                            Infrastructure.Logging.HearingAidProtectionLog.Write(
                                phase + "-restart-skip",
                                $"stale request sessionId={sessionId} currentSessionId={Volatile.Read(ref hearingAidProtectionSessionId)} expectedGeneration={expectedGeneration} currentGeneration={Volatile.Read(ref audioPipelineGeneration)}");
                            return;
                        }

                        Infrastructure.Logging.HearingAidProtectionLog.Write(
                            phase + "-restart-begin",
                            $"nextRenderDeviceId='{nextRenderDeviceId ?? string.Empty}' " +
                            $"selectionReason='{selectionReason ?? string.Empty}' " +
                            $"configuredBecameInvalid={configuredBecameInvalid} " +
                            $"endpointChanged={endpointChanged} " +
                            $"withMic={systemCaptureWithMic} systemEnabled={RecognitionSetting.IsSystemOutEnable}");

                        // The preference is stored again here under the locks, since another
                        // recheck may have written it after this one resolved.
                        hearingAidPreferredRenderDeviceId = nextRenderDeviceId ?? string.Empty;

                        // The session is detached from the field first, so the old one is still
                        // stopped and disposed through the local even if Stop throws.
                        WasapiCaptureSession oldSession = systemCaptureSession;
                        systemCaptureSession = null;
                        try
                        {
                            // A failure to stop is logged and ignored, so disposal and the rest of
                            // the restart still run.
                            oldSession?.Stop();
                        }
                        catch (Exception ex)
                        {
                            Infrastructure.Logging.HearingAidProtectionLog.WriteException(phase + "-restart-stop", ex, "systemCaptureSession.Stop");
                        }

                        oldSession?.Dispose();
                        ClearSystemConversionState();
                        // The ID stays empty until a new capture records its endpoint; the
                        // restart-end log below shows whichever value results.
                        hearingAidCurrentLoopbackRenderDeviceId = string.Empty;

                        // Queued loopback audio from the old endpoint is discarded, so it is not
                        // mixed with audio from the new one.
                        lock (lockBuffer)
                        {
                            systemOutBuffer.Clear();
                        }

                        // This is checked again after teardown: if system output was disabled or
                        // the generation changed in the meantime, capture stays stopped instead of
                        // being restarted.
                        if (!RecognitionSetting.IsSystemOutEnable ||
                            !IsCurrentAudioPipelineGeneration(expectedGeneration))
                        {
                            Infrastructure.Logging.HearingAidProtectionLog.Write(phase + "-restart-skip", "system output capture is disabled or the audio generation changed.");
                            return;
                        }

                        // The restart uses the same with-mic mode as the previous capture and the
                        // generation the request was made for.
                        StartSystemOutRecord(systemCaptureWithMic, expectedGeneration);
                        Infrastructure.Logging.HearingAidProtectionLog.Write(
                            phase + "-restart-end",
                            $"currentLoopbackRenderId='{hearingAidCurrentLoopbackRenderDeviceId}' preferredRenderId='{hearingAidPreferredRenderDeviceId}'");
                    }
                    catch (Exception ex)
                    {
                        Infrastructure.Logging.HearingAidProtectionLog.WriteException(phase + "-restart-failed", ex, nameof(RestartSystemLoopbackCaptureForHearingAid));
                    }
                }
            }
        }

        // Mic preprocessing format.
        private WaveFormat GetMicProcessingFormat()
        {
            // With echo cancellation on, mic audio is converted to 16 kHz, 16-bit mono before it
            // enters the canceller; without it, the mic stays in the recorder's own format.
            return aecEnabled
                ? new WaveFormat(AEC_SAMPLE_RATE, 16, 1)
                : recorderWaveFormat;
        }

        /// <summary>
        /// This loopback capture callback only filters the packet and hands it to the convert
        /// worker, which keeps resampling off the capture thread.
        /// </summary>
        private void OnRecordDataAvailableSecond(int generation, object sender, WaveInEventArgs e)
        {
            // The timestamp is taken before the generation and suspend checks, so the
            // slow-callback warning in finally measures the whole call.
            long callbackTimestamp = Stopwatch.GetTimestamp();
            // Callbacks from a session of an older generation can still arrive after a restart,
            // and they are dropped here.
            if (!IsCurrentAudioPipelineGeneration(generation)) return;
            if (HandleRecognitionSuspend()) return;

            try
            {
                if (e.BytesRecorded != 0)
                {
                    // While the edit-playing handler reports true, loopback packets are dropped
                    // rather than queued.
                    if (IsEditPlayingHandler?.Invoke() ?? false)
                    {
                        return;
                    }
                    Interlocked.Increment(ref _perfSystemCallbacks);
                    audioConvertWorkers.TryEnqueueSystem(e);
                }
            }
            finally
            {
                long elapsedMilliseconds = ElapsedMilliseconds(callbackTimestamp);
                // 80 ms is the slow threshold used here, in the system-only callback and in the
                // GetAudio timing log.
                if (elapsedMilliseconds >= PERF_SLOW_AUDIO_CALLBACK_MS)
                {
                    LogRecognitionPerfWarn($"YYAPIsPerf[SlowAudioCallback] source=system bytes={e.BytesRecorded} elapsedMs={elapsedMilliseconds}");
                }
            }
        }

        /// <summary>
        /// Follows the same path as OnRecordDataAvailableSecond, but the checks sit inside try. An
        /// MmException turns recognition off and shows the microphone error message, while any
        /// other exception is only logged.
        /// </summary>
        private void OnRecordDataAvailableSystemOutOnly(int generation, object sender, WaveInEventArgs e)
        {
            long callbackTimestamp = Stopwatch.GetTimestamp();

            try
            {
                if (!IsCurrentAudioPipelineGeneration(generation)) return;
                if (HandleRecognitionSuspend()) return;

                if (e.BytesRecorded != 0)
                {
                    if (IsEditPlayingHandler?.Invoke() ?? false)
                    {
                        return;
                    }
                    Interlocked.Increment(ref _perfSystemCallbacks);
                    audioConvertWorkers.TryEnqueueSystem(e);
                }

                return;
            }
            catch (NAudio.MmException ex)
            {
                TurnOff();
                Infrastructure.Logging.ClsLog.Error(ex);
                NotifyUser(ZalreLia.Properties.Resources.MicrophoneErrorMessage);
            }
            catch (Exception ex)
            {
                Infrastructure.Logging.ClsLog.Error(ex);
            }
            finally
            {
                long elapsedMilliseconds = ElapsedMilliseconds(callbackTimestamp);
                if (elapsedMilliseconds >= PERF_SLOW_AUDIO_CALLBACK_MS)
                {
                    LogRecognitionPerfWarn($"YYAPIsPerf[SlowAudioCallback] source=systemOnly bytes={e.BytesRecorded} elapsedMs={elapsedMilliseconds}");
                }
            }
        }


        /// <summary>
        /// This is the worker-side entry for mic packets. Suspended recognition drops the packet
        /// before the lock is taken, and holding micAudioConversionSyncRoot for the whole
        /// conversion stops ClearMicConversionState from nulling the chain mid-packet.
        /// </summary>
        private void ConvertMicAudio(byte[] raw, CancellationToken token)
        {
            if (HandleRecognitionSuspend())
            {
                return;
            }
            lock (micAudioConversionSyncRoot)
            {
                ConvertMicAudioCore(raw, token);
            }
        }

        /// <summary>
        /// 麦克风音频转换核心（调用方须持 <see cref="micAudioConversionSyncRoot"/>）。
        /// 防止 RestartMicCapture 在转换过程中替换 micResampler / micBufferSteamer 的瞬态间隙崩溃。
        /// </summary>
        private void ConvertMicAudioCore(byte[] raw, CancellationToken token)
        {
            if (raw == null || raw.Length == 0 || token.IsCancellationRequested)
            {
                return;
            }

            WriteMicCaptureRawDiagnostic(raw);

            // These are snapshots of the chain; if either part has already been cleared, the
            // packet is dropped.
            BufferedWaveProvider currentBufferSteamer = micBufferSteamer;
            IWaveProvider currentResampler = micResampler;
            if (currentBufferSteamer == null || currentResampler == null)
            {
                return;
            }

            // skipCount is read once per packet. While it is positive, the packet is still
            // resampled and metered but not forwarded, so the resampler state keeps advancing
            // across skipped packets.
            bool skipPacket = skipCount > 0;
            bool producedAudio = false;
            // Track whether the raw packet produced any output; skipCount only counts packets
            // that actually produced audio.
            int readBytes = raw.Length <= currentBufferSteamer.BufferLength
                ? Math.Max(2, (int)(raw.Length * micMultiplier) / 2 * 2)
                : MIXER_PROCESS_BYTES;
            // readBytes above sizes each resampler read. For a packet that fits the buffer it is
            // the raw length times micMultiplier, rounded down to an even count with a floor of 2:
            // 3200 bytes with a multiplier of 0.5 gives 1600. An oversized packet uses
            // MIXER_PROCESS_BYTES. WriteSlices writes the packet in pieces and drains after each
            // one, asking for a full drain only after the final piece.
            try
            {
                BufferedAudioInput.WriteSlices(
                    currentBufferSteamer,
                    raw,
                    0,
                    raw.Length,
                    token,
                    (offset, count) =>
                    {
                        producedAudio |= DrainMicAudio(currentResampler, token, skipPacket, offset + count == raw.Length, readBytes);
                    });
            }
            finally
            {
                // skipCount drops only when the packet actually yielded audio, so a packet held
                // back entirely by resampler latency does not use up a skip.
                if (skipPacket && producedAudio)
                {
                    skipCount--;
                }
            }
        }

        /// <summary>
        /// Reads resampled mic audio into a reused buffer of readBytes. Each chunk is metered and
        /// then, unless skipped, either copied into the echo canceller or gain-adjusted and queued
        /// directly. Returns whether any read produced bytes.
        /// </summary>
        private bool DrainMicAudio(IWaveProvider currentResampler, CancellationToken token, bool skipPacket, bool drainToEnd, int readBytes)
        {
            // The shared buffer is reallocated whenever the requested read size changes, which is
            // why it must be touched only under micAudioConversionSyncRoot.
            if (micByteBuffer == null || micByteBuffer.Length != readBytes)
            {
                micByteBuffer = new byte[readBytes];
            }

            bool producedAudio = false;
            while (!token.IsCancellationRequested)
            {
                int readSize = currentResampler.Read(micByteBuffer, 0, micByteBuffer.Length);
                if (readSize <= 0)
                {
                    break;
                }

                producedAudio = true;

                MeasureMicrophoneInput(micByteBuffer, readSize);

                if (!skipPacket)
                {
                    if (aecEnabled)
                    {
                        WebRtcAec3Pipeline pipeline = aecPipeline;
                        if (pipeline != null)
                        {
                            // A fresh copy is queued because micByteBuffer is overwritten by the
                            // next read while the canceller may still hold the chunk.
                            byte[] micAudio = new byte[readSize];
                            Buffer.BlockCopy(micByteBuffer, 0, micAudio, 0, readSize);
                            WriteAecCaptureInputDiagnostic(micAudio);
                            pipeline.EnqueueCapture(micAudio);
                        }
                    }
                    else
                    {
                        // Mic-AEC disabled keeps the direct branch with no render/capture pairing dependency.
                        int gainedSize = Pcm16AutoGain.ApplyInPlace(micByteBuffer, readSize, Volatile.Read(ref autoGain));
                        // Auto gain is applied in place with the current autoGain value, and the
                        // size it returns is what gets queued.
                        EnqueueMicAudioSlice(micByteBuffer, gainedSize);
                    }
                }

                // For an intermediate slice one read is enough. For the final slice, reading
                // continues until a short read shows the resampler is drained, and a full read
                // loops again.
                if (!drainToEnd || readSize < micByteBuffer.Length)
                {
                    break;
                }
            }

            return producedAudio;
        }


        /// <summary>
        /// This is the worker-side entry for loopback packets, held under
        /// systemAudioConversionSyncRoot so ClearSystemConversionState cannot clear either chain
        /// mid-packet.
        /// </summary>
        private void ConvertSystemAudio(byte[] raw, CancellationToken token)
        {
            lock (systemAudioConversionSyncRoot)
            {
                ConvertSystemAudioCore(raw, token);
            }
        }

        private void ConvertSystemAudioCore(byte[] raw, CancellationToken token)
        {
            if (raw == null || raw.Length == 0 || token.IsCancellationRequested)
            {
                return;
            }

            WriteSystemLoopbackRawDiagnostic(raw);

            BufferedWaveProvider currentBufferSteamer = bufferSteamer;
            IWaveProvider currentResampler = resampler;
            if (currentBufferSteamer == null || currentResampler == null)
            {
                return;
            }

            // Each raw packet feeds two independent chains: first the echo-cancellation render
            // reference, then the mix path below. Each chain has its own buffer, resampler and
            // scratch array.
            FeedAecRenderAudio(raw, 0, raw.Length, token);
            // The check runs before the write, so a packet that will not fit the free space is
            // counted as an overflow risk.
            RecordSystemResamplerInputBufferBeforeWrite(currentBufferSteamer, raw.Length);

            // The scratch buffer is kept at MIXER_PROCESS_BYTES and reused across packets.
            if (byteBuffer == null || byteBuffer.Length != MIXER_PROCESS_BYTES)
            {
                byteBuffer = new byte[MIXER_PROCESS_BYTES];
            }

            try
            {
                BufferedAudioInput.WriteSlices(
                    currentBufferSteamer,
                    raw,
                    0,
                    raw.Length,
                    token,
                    (offset, count) =>
                    {
                        RecordSystemResamplerInputBufferAfterWrite(currentBufferSteamer);
                        while (!token.IsCancellationRequested)
                        {
                            long readTimestamp = Stopwatch.GetTimestamp();
                            int readSize = currentResampler.Read(byteBuffer, 0, byteBuffer.Length);
                            if (readSize <= 0)
                            {
                                break;
                            }
                            RecordSystemResamplerRead(false, readSize, Stopwatch.GetTimestamp() - readTimestamp);

                            WriteSystemMixInputDiagnostic(byteBuffer, readSize);

                            EnqueueSystemAudio(byteBuffer, 0, readSize);

                            // This mirrors DrainMicAudio: after an intermediate slice one read is
                            // enough, and on the final slice reading continues until a short read.
                            if (offset + count < raw.Length || readSize < byteBuffer.Length)
                            {
                                break;
                            }
                        }
                    });
            }
            catch (System.Runtime.InteropServices.COMException comException)
            {
                // A COM failure in the resampler is not retried here; a loopback restart is
                // requested so the capture and its chains are rebuilt.
                WriteSystemLoopbackException("system-mix-resampler", comException);
                RequestSystemLoopbackRestart("system-mix-resampler-com");
            }
        }

        /// <summary>
        /// Builds the echo-cancellation render reference from the same raw loopback packet. It does
        /// nothing when the canceller is off, the input is empty, or any piece of its chain is
        /// missing.
        /// </summary>
        private void FeedAecRenderAudio(byte[] raw, int offset, int count, CancellationToken token)
        {
            if (!aecEnabled || raw == null || count == 0 || token.IsCancellationRequested)
            {
                return;
            }

            BufferedWaveProvider currentBufferSteamer = aecSystemBufferSteamer;
            IWaveProvider currentResampler = aecSystemResampler;
            WebRtcAec3Pipeline aec = aecPipeline;
            if (currentBufferSteamer == null || currentResampler == null || aec == null)
            {
                return;
            }

            // This scratch buffer is separate from byteBuffer, so the render path and the mix path
            // never overwrite each other's output.
            if (aecSystemByteBuffer == null || aecSystemByteBuffer.Length != MIXER_PROCESS_BYTES)
            {
                aecSystemByteBuffer = new byte[MIXER_PROCESS_BYTES];
            }

            try
            {
                BufferedAudioInput.WriteSlices(
                    currentBufferSteamer,
                    raw,
                    offset,
                    count,
                    token,
                    (sliceOffset, sliceCount) =>
                    {
                        while (!token.IsCancellationRequested)
                        {
                            long readTimestamp = Stopwatch.GetTimestamp();
                            int readSize = currentResampler.Read(aecSystemByteBuffer, 0, aecSystemByteBuffer.Length);
                            // The read is recorded before the empty-read check, because
                            // RecordSystemResamplerRead ignores zero-byte reads itself.
                            RecordSystemResamplerRead(true, readSize, Stopwatch.GetTimestamp() - readTimestamp);
                            if (readSize <= 0)
                            {
                                break;
                            }

                            // The chunk is copied because the canceller keeps it while
                            // aecSystemByteBuffer is reused on the next read.
                            byte[] renderChunk = new byte[readSize];
                            Buffer.BlockCopy(aecSystemByteBuffer, 0, renderChunk, 0, readSize);
                            WriteAecRenderInputDiagnostic(renderChunk);
                            aec.EnqueueRender(renderChunk);

                            // The slice end is compared with offset + count rather than
                            // raw.Length, so the drain rule still holds when only part of raw is
                            // fed.
                            if (sliceOffset + sliceCount < offset + count || readSize < aecSystemByteBuffer.Length)
                            {
                                break;
                            }
                        }
                    });
            }
            catch (System.Runtime.InteropServices.COMException comException)
            {
                WriteSystemLoopbackException("aec-render-resampler", comException);
                RequestSystemLoopbackRestart("aec-render-resampler-com");
            }
        }

        /// <summary>
        /// Accumulates read counts, bytes and timing for each path with Interlocked operations. At
        /// most once per 10 seconds it flushes both paths in a single report, swapping the counters
        /// back to zero.
        /// </summary>
        private void RecordSystemResamplerRead(bool aecRenderReference, int outputBytes, long elapsedTicks)
        {
            if (outputBytes <= 0)
            {
                return;
            }

            // All accounting below is gated by the ENABLE_OTHER_AUDIO_IMMEDIATE_DIAGNOSTICS
            // constant.
            if (!ENABLE_OTHER_AUDIO_IMMEDIATE_DIAGNOSTICS)
            {
                return;
            }

            if (aecRenderReference)
            {
                Interlocked.Increment(ref _aecRenderResamplerReadCount);
                Interlocked.Add(ref _aecRenderResamplerOutputBytes, outputBytes);
                Interlocked.Add(ref _aecRenderResamplerTotalTicks, elapsedTicks);
                UpdateMax(ref _aecRenderResamplerMaximumTicks, elapsedTicks);
                // Converts ticks to milliseconds. With a 10 MHz Stopwatch, 150000 ticks is 15 ms
                // and counts as an over-10 ms read.
                if ((double)elapsedTicks * 1000d / Stopwatch.Frequency >= 10d)
                {
                    Interlocked.Increment(ref _aecRenderResamplerOver10MsCount);
                }

            }
            else
            {
                Interlocked.Increment(ref _systemMixResamplerReadCount);
                Interlocked.Add(ref _systemMixResamplerOutputBytes, outputBytes);
                Interlocked.Add(ref _systemMixResamplerTotalTicks, elapsedTicks);
                UpdateMax(ref _systemMixResamplerMaximumTicks, elapsedTicks);
                if ((double)elapsedTicks * 1000d / Stopwatch.Frequency >= 10d)
                {
                    Interlocked.Increment(ref _systemMixResamplerOver10MsCount);
                }

            }

            long now = Stopwatch.GetTimestamp();
            long previous = Interlocked.Read(ref _systemResamplerLastDiagnosticTimestamp);
            // A previous value of 0 means no report has been made yet, so the first recorded read
            // always reports; after that, a report needs 10 seconds of Stopwatch ticks since the
            // last one.
            if (previous != 0 && now - previous < Stopwatch.Frequency * SYSTEM_RESAMPLER_DIAGNOSTIC_INTERVAL_SECONDS)
            {
                return;
            }

            // Another callback thread may have emitted the same window between the two reads above.
            // Claim the exact timestamp observed by this callback before writing the diagnostics.
            if (Interlocked.CompareExchange(ref _systemResamplerLastDiagnosticTimestamp, now, previous) != previous)
            {
                return;
            }

            // Both paths are flushed together whichever one triggered the report, so their windows
            // stay aligned.
            WriteSystemResamplerDiagnostic(
                "system-mix-16k",
                SYSTEM_MIX_RESAMPLER_BACKEND,
                SYSTEM_MIX_RESAMPLER_QUALITY,
                SAMPLE_RATE,
                ref _systemMixResamplerReadCount,
                ref _systemMixResamplerOutputBytes,
                ref _systemMixResamplerTotalTicks,
                ref _systemMixResamplerMaximumTicks,
                ref _systemMixResamplerOver10MsCount);
            WriteSystemResamplerDiagnostic(
                "aec-render-48k",
                AudioResamplerBackend.MediaFoundation,
                AEC_RENDER_RESAMPLER_QUALITY,
                AEC_SAMPLE_RATE,
                ref _aecRenderResamplerReadCount,
                ref _aecRenderResamplerOutputBytes,
                ref _aecRenderResamplerTotalTicks,
                ref _aecRenderResamplerMaximumTicks,
                ref _aecRenderResamplerOver10MsCount);
            WriteSystemBufferDiagnostic();

        }

        // Diagnostics only. bufferSteamer remains the exclusive writer for converter input and resampler the exclusive reader.

        private void WriteSystemResamplerDiagnostic(
            string path,
            AudioResamplerBackend backend,
            int quality,
            int outputSampleRate,
            ref long readCount,
            ref long outputBytes,
            ref long totalTicks,
            ref long maximumTicks,
            ref long over10MsCount)
        {
            // Each counter is swapped to zero atomically, so reads recorded during the report land
            // in the next window instead of being lost. An empty window returns early.
            long count = Interlocked.Exchange(ref readCount, 0);
            long bytes = Interlocked.Exchange(ref outputBytes, 0);
            long total = Interlocked.Exchange(ref totalTicks, 0);
            long maximum = Interlocked.Exchange(ref maximumTicks, 0);
            Interlocked.Exchange(ref over10MsCount, 0);
            if (count == 0)
            {
                return;
            }

            _ = (double)total * 1000d / Stopwatch.Frequency / count;
            _ = (double)maximum * 1000d / Stopwatch.Frequency;
            _ = (double)bytes * 1000d / (outputSampleRate * BYTES_PER_SAMPLE);
        }

        private void RecordSystemResamplerInputBufferBeforeWrite(BufferedWaveProvider buffer, int inputBytes)
        {
            if (buffer == null || inputBytes <= 0)
            {
                return;
            }

            // NAudio BufferedWaveProvider keeps the oldest bytes by discarding the whole incoming write
            // when the write does not fit. Writing explicit 20 ms slices keeps the audible cut at a known
            // slice boundary; this counter reports the number of otherwise-unrecorded pre-discards.
            int available = buffer.BufferLength - buffer.BufferedBytes;
            // For example, with BufferLength 19200 and 16000 bytes buffered, 3200 bytes are free,
            // so a 3840-byte packet counts as a risk.
            if (inputBytes > available)
            {
                Interlocked.Increment(ref _systemResamplerInputOverflowRiskCount);
            }
        }

        private void RecordSystemResamplerInputBufferAfterWrite(BufferedWaveProvider buffer)
        {
            if (buffer == null)
            {
                return;
            }

            // Keeps the peak fill level since the last report; WriteSystemBufferDiagnostic resets
            // it.
            UpdateMax(ref _systemResamplerInputMaximumBufferedBytes, buffer.BufferedBytes);
        }

        private void WriteSystemBufferDiagnostic()
        {
            BufferedWaveProvider buffer = bufferSteamer;
            int buffered = buffer?.BufferedBytes ?? 0;
            _ = buffer?.BufferLength;
            int bytesPerSecond = buffer?.WaveFormat?.AverageBytesPerSecond ?? 0;
            if (bytesPerSecond > 0)
            {
                _ = buffered * 1000d / bytesPerSecond;
            }
            // The peak fill and the overflow-risk count are swapped to zero, so each report covers
            // only its own window.
            long maximum = Interlocked.Exchange(ref _systemResamplerInputMaximumBufferedBytes, 0);
            if (bytesPerSecond > 0)
            {
                _ = maximum * 1000d / bytesPerSecond;
            }
            Interlocked.Exchange(ref _systemResamplerInputOverflowRiskCount, 0);
            _ = audioConvertWorkers.SystemQueueCount;
            _ = audioConvertWorkers.SystemMaximumQueueCount;

            WebRtcAec3Pipeline pipeline = aecPipeline;
            pipeline?.TakeReferenceDiagnostics();
        }

        /// <summary>
        /// 不拷贝音频字节，只记录 final 结果的原始时间范围与词时间极值，供提取音频时诊断。
        /// </summary>
        private void BeginFinalAudioRangeDiagnostics(Obnoza.StreamResponse response)
        {
            // Stamps the record with the recognizer generation current when the final arrives.
            // TryExtractSentTimelineAudio fills in the byte fields only if the generation, offset
            // and duration still match.
            Obnoza.StreamResult result = response.Result;
            int generation = Volatile.Read(ref grpcSessionGeneration);
            var diagnostics = new RecognitionAudioRangeDiagnostics
            {
                Generation = generation,
                OffsetMilliseconds = result.Offset,
                RawDurationValue = result.Duration,
                // Keep both the assumed end time and the preserved raw duration.
                EndIfDurationIsLengthMilliseconds = (long)result.Offset + result.Duration,
                EndIfDurationIsAbsoluteMilliseconds = result.Duration,
                WordCount = result.Words.Count,
                SpeechActive = isSpeechActive,
                ConsecutiveVadOffChunks = isSpeechDropCount
            };
            // Non-finite word times are skipped, so a NaN or an infinity cannot distort the
            // minimum and maximum; with no finite times, both stay null.
            foreach (Obnoza.WordInfo word in result.Words)
            {
                if (double.IsFinite(word.StartTime))
                {
                    diagnostics.MinimumRawWordStartTime = diagnostics.MinimumRawWordStartTime.HasValue
                        ? Math.Min(diagnostics.MinimumRawWordStartTime.Value, word.StartTime)
                        : word.StartTime;
                }
                if (double.IsFinite(word.EndTime))
                {
                    diagnostics.MaximumRawWordEndTime = diagnostics.MaximumRawWordEndTime.HasValue
                        ? Math.Max(diagnostics.MaximumRawWordEndTime.Value, word.EndTime)
                        : word.EndTime;
                }
            }
            // Only the latest final's record is kept, and each new final replaces it.
            lastFinalAudioRangeDiagnostics = diagnostics;
        }

        /// <summary>
        /// Returns the duration in seconds of the exact sent audio for a result, or 0 when that
        /// audio is unavailable. For example, 48000 extracted bytes give 1.5 seconds.
        /// </summary>
        public double GetAudio(int offset, int duration, string resultId)
        {
            return GetAudio(offset, duration, resultId, null);
        }

        /// <summary>
        /// captureAudio, when given, receives the extracted bytes and the result ID before timing
        /// is logged. Any exception is logged and yields 0.
        /// </summary>
        private double GetAudio(int offset, int duration, string resultId, Action<byte[], string> captureAudio)
        {
            long startedToTicks = Stopwatch.GetTimestamp();
            long lockWaitStartTicks = 0;
            int bufferLength = 0;

            try
            {
                lockWaitStartTicks = Stopwatch.GetTimestamp();
                byte[] byteArray = TryExtractSentTimelineAudio(offset, duration, out bufferLength);
                // The extraction time is passed on as lockMs.
                long extractMilliseconds = ElapsedMilliseconds(lockWaitStartTicks);

                if (byteArray == null || byteArray.Length == 0)
                {
                    // A committed result must not steal a later gRPC PCM range. If the exact sent bytes
                    // are unavailable, reject the segment.
                    Infrastructure.Logging.ClsLog.Warn(
                        $"YYAPIs audio extraction skipped because the exact sent PCM range is unavailable. " +
                        $"resultId={resultId} offset={offset} duration={duration} sentTimelineBytes={bufferLength}");

                    LogSlowAudioExtractionIfNeeded(
                        resultId,
                        offset,
                        duration,
                        0,
                        extractMilliseconds,
                        ElapsedMilliseconds(startedToTicks),
                        bufferLength);
                    return 0d;
                }
                captureAudio?.Invoke(byteArray, resultId);
                LogSlowAudioExtractionIfNeeded(
                    resultId,
                    offset,
                    duration,
                    byteArray.Length,
                    extractMilliseconds,
                    ElapsedMilliseconds(startedToTicks),
                    bufferLength);

                // 16 kHz mono PCM16 is 32000 bytes per second.
                return byteArray.Length / 32000.0;
            }
            catch (Exception ex)
            {
                Infrastructure.Logging.ClsLog.Error(ex);
                return 0;
            }
        }

        /// <summary>
        /// Warns only when extraction or the whole call took at least 80 ms.
        /// </summary>
        private void LogSlowAudioExtractionIfNeeded(string resultId, int offset, int duration, int extractedBytes, long lockMs, long totalMs, int sentTimelineBytes)
        {
            if (totalMs < PERF_SLOW_GET_AUDIO_MS && lockMs < PERF_SLOW_GET_AUDIO_MS)
            {
                return;
            }

            LogRecognitionPerfWarn(
                $"YYAPIsPerf[SlowGetAudio] resultId={resultId} offset={offset} duration={duration} " +
                $"extractedBytes={extractedBytes} lockMs={lockMs} totalMs={totalMs} sentTimelineBytes={sentTimelineBytes}");
        }

        /// <summary>
        /// Maps a result's millisecond range onto byte offsets of the sent 16 kHz PCM16 timeline
        /// and copies the range only if all of it is retained. No partial or padded range is ever
        /// returned.
        /// </summary>
        private byte[] TryExtractSentTimelineAudio(int offsetMilliseconds, int durationMilliseconds, out int sentTimelineBytes)
        {
            sentTimelineBytes = 0;
            // Negative offsets and non-positive durations have no byte range; they return null and
            // leave the count at 0.
            if (offsetMilliseconds < 0 || durationMilliseconds <= 0)
            {
                return null;
            }

            // One millisecond is 32 bytes, and checked makes overflow throw, which GetAudio
            // catches. Offset 1500 ms and duration 2000 ms give start 48000, length 64000 and end
            // 112000.
            long start = checked(offsetMilliseconds * 16000L * 2L) / 1000L;
            long length = checked(durationMilliseconds * 16000L * 2L) / 1000L;
            long end = checked(start + length);
            lock (sentAudioTimelineLock)
            {
                sentTimelineBytes = sentAudioTimeline.Count;
                RecognitionAudioRangeDiagnostics diagnostics = lastFinalAudioRangeDiagnostics;
                // Diagnostics are updated only when they describe this very request under the
                // current recognizer generation; otherwise they are left untouched.
                if (diagnostics != null && diagnostics.Generation == grpcSessionGeneration &&
                    diagnostics.OffsetMilliseconds == offsetMilliseconds && diagnostics.RawDurationValue == durationMilliseconds)
                {
                    diagnostics.RetainedPcmStartByte = sentAudioTimeline.StartOffset;
                    diagnostics.WrittenPcmEndByte = sentAudioTimeline.EndOffset;
                    diagnostics.RequestedStartByte = start;
                    diagnostics.RequestedEndByte = end;
                }
                else
                {
                    diagnostics = null;
                }
                // The whole range must lie inside what is retained. If the start has been trimmed
                // off or the end has not yet been written, the result gets nothing.
                if (start < sentAudioTimeline.StartOffset || end > sentAudioTimeline.EndOffset)
                {
                    return null;
                }

                byte[] extracted = sentAudioTimeline.CopyRange(start, (int)length);
                if (diagnostics != null)
                {
                    diagnostics.RangeAvailable = true;
                    diagnostics.ExtractedPcmBytes = extracted.Length;
                    // Scans the last 320 bytes, which is 160 samples or 10 ms at 16 kHz, as
                    // little-endian signed 16-bit samples to find the peak absolute value.
                    // Starting at max(0, length - 320) keeps short extracts in range.
                    for (int index = Math.Max(0, extracted.Length - 320); index + 1 < extracted.Length; index += 2)
                    {
                        short sample = (short)(extracted[index] | (extracted[index + 1] << 8));
                        diagnostics.LastTenMillisecondsPeak = Math.Max(diagnostics.LastTenMillisecondsPeak, Math.Abs((int)sample));
                    }
                }

                return extracted;
            }
        }

        /// <summary>
        /// Records a recognizer restart at the current timeline end, so results from the new stream
        /// can be rebased onto the client axis. A restart from a stale generation is ignored.
        /// </summary>
        private void RecordGrpcEngineRestart(int generation)
        {
            lock (sentAudioTimelineLock)
            {
                if (generation != grpcSessionGeneration)
                {
                    return;
                }

                // The origins object is created on the first restart and reused afterwards.
                grpcRecognitionAudioOrigins ??= new GrpcRecognitionAudioOrigins();
                grpcRecognitionAudioOrigins.Restart(sentAudioTimeline.EndOffset);
            }
        }

        // Converts one recognizer restart's stateless 0…n result axis into the client's monotonically
        // increasing utterance axis. Every result use must go through this rebasing boundary.
        private Obnoza.StreamResponse RebaseGrpcRecognitionResponse(Obnoza.StreamResponse response, int generation)
        {
            lock (sentAudioTimelineLock)
            {
                // A stale generation, or a session with no recorded restart, passes the response
                // through unchanged. Otherwise the rebase is given the larger of the timeline end
                // and activeAudioWriteEnd.
                return generation != grpcSessionGeneration || grpcRecognitionAudioOrigins == null
                    ? response
                    : grpcRecognitionAudioOrigins.Rebase(response, Math.Max(sentAudioTimeline.EndOffset, activeAudioWriteEnd));
            }
        }

        /// <summary>
        /// Calls onNext only after any needed audio write has finished, and only if the generation
        /// still matches and the recognizer is neither disposed nor suspended.
        /// </summary>
        private async Task DeliverGrpcResponseAsync(Obnoza.StreamResponse response, int generation, CancellationToken token)
        {
            if (await WaitForSentAudioWriteAsync(response, generation, token).ConfigureAwait(false) &&
                !mIsDisposed && !recognitionSuspend)
            {
                onNext(response);
            }
        }

        /// <summary>
        /// Response-loop entry for one response of the stream with the given generation: any
        /// response shows the stream is answering, and the result is rebased and delivered.
        /// </summary>
        private Task HandleSpeechResponseAsync(Obnoza.StreamResponse response, int generation, CancellationToken token)
        {
            _grpcConnected = true;
            return DeliverGrpcResponseAsync(RebaseGrpcRecognitionResponse(response, generation), generation, token);
        }

        /// <summary>
        /// A stream failure reaches onError only while its stream is still the current one, so the
        /// cancellation that GracefulStopAsync causes after advancing the generation is ignored.
        /// </summary>
        private void ReportGrpcRuntimeFailure(Exception ex, int generation)
        {
            if (generation == Volatile.Read(ref grpcSessionGeneration))
            {
                onError(ex);
            }
        }

        // A final can outrun the audio-writer task. Hold only finals whose requested PCM end byte lies
        // beyond the written timeline until the active write completes. Partials continue through the normal path.
        private async Task<bool> WaitForSentAudioWriteAsync(Obnoza.StreamResponse response, int generation, CancellationToken token)
        {
            Task waitForAudioWrite = null;
            lock (sentAudioTimelineLock)
            {
                if (generation != grpcSessionGeneration)
                {
                    return false;
                }

                // requestedEnd uses the same 32 bytes per ms as extraction. Offset 1000 and
                // duration 500 give 48000, and the final waits only if fewer bytes than that have
                // been written.
                Obnoza.StreamResult result = response?.Result;
                if (result?.IsFinal == true && result.Offset >= 0 && result.Duration > 0)
                {
                    long requestedEnd = ((long)result.Offset + result.Duration) * SAMPLE_RATE * BYTES_PER_SAMPLE / 1000L;
                    if (requestedEnd > sentAudioTimeline.EndOffset)
                    {
                        // With no active write completion there is nothing to wait for, and the
                        // final is delivered at once.
                        waitForAudioWrite = activeAudioWriteCompletion?.Task;
                    }
                }
            }
            if (waitForAudioWrite != null)
            {
                // The wait happens outside the lock, so the writer can take sentAudioTimelineLock
                // to record its bytes. Cancellation throws from here.
                await waitForAudioWrite.WaitAsync(token).ConfigureAwait(false);
            }

            token.ThrowIfCancellationRequested();
            // The generation is read again after the wait, since a new recognizer session may have
            // started in the meantime.
            return generation == Volatile.Read(ref grpcSessionGeneration);
        }

        // The active timeline belongs exclusively to the mic/system input worker. Recording the
        // bytes passed to gRPC there keeps the recognizer's timeline independent of all
        // later UI, translation and playback work.
        private bool RecordWrittenAudio(ReadOnlySpan<byte> audio, int generation)
        {
            // An empty write is reported as not recorded.
            if (audio.IsEmpty)
            {
                return false;
            }

            lock (sentAudioTimelineLock)
            {
                if (generation != grpcSessionGeneration)
                {
                    return false;
                }

                // Both timelines receive the same bytes. _audioLock is nested inside
                // sentAudioTimelineLock, so the two locks are taken in that order here.
                sentAudioTimeline.AddRange(audio);
                lock (_audioLock)
                {
                    sendedBuffer.AddRange(audio);
                    // removedOffsetIndex is refreshed to sendedBuffer's start offset after every
                    // append.
                    removedOffsetIndex = sendedBuffer.StartOffset;
                }
            }
            return true;
        }

        /// <summary>
        /// The increment happens under sentAudioTimelineLock, so any holder of that lock sees a
        /// stable generation. Writes, restarts and responses tagged with the old value are dropped
        /// afterwards.
        /// </summary>
        private int AdvanceGrpcSessionGeneration()
        {
            lock (sentAudioTimelineLock)
            {
                return ++grpcSessionGeneration;
            }
        }
    }
}
