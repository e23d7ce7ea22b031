/*
 * Holds back a pending speaker-separation setting until an utterance has ended and every written
 * voice byte is covered by final results. Under speechSeparationLock, voice writes and
 * final-result ends raise two byte positions. A callback tagged with an older session generation
 * is dropped. When an utterance ends with audio still unlinked, bounded quiet frames are sent so
 * the final results can arrive. MixerInputLevel turns 16-bit sample sums into dBFS readings.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Grpc.Core;
using Grpc.Net.Client;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using Newtonsoft.Json;
using Websocket.Client;
using ZalreLia.Models;


namespace ZalreLia.Speech.RenlaNorRecognition
{
    internal partial class SpeechToTextRENLANOR : IDisposable
    {
        /// <summary>
        /// Returns true only when a quiet frame was sent and counted. With nothing unlinked, it
        /// tries to apply the pending setting and returns false.
        /// </summary>
        private bool EndSpeechSeparationUtterance(byte[] quietFrame)
        {
            lock (speechSeparationLock)
            {
                speechSeparationUtteranceActive = false;
                if (!HasUnlinkedSpeechSeparationAudio)
                {
                    TryQueuePendingSpeechSeparation();
                    return false;
                }
                // The limit is compared against the remaining budget. With a limit of 32000 and
                // 30000 bytes used, a 3200-byte frame is refused because only 2000 remain. A
                // refused or failed frame is not counted.
                if (pendingSpeechSeparation == null || quietFrame == null ||
                    quietFrame.Length > SpeechSeparationExtraSilenceLimit - speechSeparationExtraSilenceBytes ||
                    !TrySendAudioData(quietFrame, false, 0L))
                    return false;
                speechSeparationExtraSilenceBytes += quietFrame.Length;
                return true;
            }
        }

        private void RecordSpeechSeparationVoiceWrite(long frame, long start, int generation)
        {
            lock (speechSeparationLock)
            {
                // Only the latest voice frame of the current session may move the written
                // position, so a late write of an older frame cannot pull it back.
                if (generation != Volatile.Read(ref grpcSessionGeneration) ||
                    frame != lastSpeechSeparationVoiceFrame)
                    return;
                writtenSpeechSeparationVoiceFrame = frame;
                writtenSpeechSeparationVoiceStart = start;
            }
        }

        private void SpeechSeparationFinalAudioLinked(int offsetMs, int durationMs, int generation)
        {
            lock (speechSeparationLock)
            {
                if (generation != Volatile.Read(ref grpcSessionGeneration))
                    return;
                // 16 kHz, 16-bit mono: convert the end of the final result to a byte position.
                long linkedEnd = ((long)offsetMs + durationMs) * SAMPLE_RATE * BYTES_PER_SAMPLE / 1000L;
                // The Max keeps the linked end from moving backwards when results arrive out of
                // order. For example, an offset of 1000 ms plus a duration of 500 ms gives 1500 ×
                // 32 = 48000 bytes.
                linkedSpeechSeparationAudioEnd = Math.Max(linkedSpeechSeparationAudioEnd, linkedEnd);
                // The setting is applied only once the utterance has ended and the results cover
                // all written voice audio.
                if (!speechSeparationUtteranceActive && !HasUnlinkedSpeechSeparationAudio)
                    TryQueuePendingSpeechSeparation();
            }
        }

        private void TryQueuePendingSpeechSeparation()
        {
            ZalreLia.Models.SpeechSeparationSettings pending = pendingSpeechSeparation;
            // Both shown callers hold speechSeparationLock. Nothing is applied without an open
            // call, for a user other than the one the setting was captured for, after disposal, or
            // when the handler vetoes it.
            if (pending == null || _call == null || mIsDisposed ||
                !ReferenceEquals(speechSeparationUser, AppContext.User) ||
                RecognitionSessionAllowedHandler?.Invoke() == false)
                return;
            try
            {
                ZalreLia.Speech.Streaming.StreamingConfigBuildResult built =
                    BuildStreamingConfigForSeparation(pending);
                int currentTimeoutMs = separationSessionSnapshot.Resolve(
                    RecognitionSetting.Lang, built.Config.EnableAutoDetectLanguage);
                // A new config is sent only when the segmentation silence timeout differs from the
                // one now in force. Otherwise the snapshot is swapped without sending anything.
                if (built.Config.HasSegmentationSilenceTimeoutMs &&
                    built.Config.SegmentationSilenceTimeoutMs != currentTimeoutMs)
                {
                    if (speechSeparationUtteranceActive || HasUnlinkedSpeechSeparationAudio)
                        return;
                    // If queueing fails, pendingSpeechSeparation is kept, so a later boundary or
                    // linked result retries.
                    if (!TryQueueStreamingConfig(AppendPhraseList(built).Config, true))
                        return;
                    LogStreamingConfig("speech-separation-update", built.Config);
                }
                // The snapshot is replaced and the pending value cleared only once no config was
                // needed or it was queued.
                separationSessionSnapshot = pending;
                pendingSpeechSeparation = null;
            }
            catch (Exception ex)
            {
                // After an error the pending setting stays in place, so a later call tries again.
                ZalreLia.Infrastructure.Logging.ClsLog.Error(ex);
            }
        }

        private static readonly bool ENABLE_AEC_AUDIO_DIAGNOSTICS = false;
        private static readonly bool ENABLE_MIC_SPEECH_PRIORITY_MIX = false;
        private static readonly bool ENABLE_RENLANOR_VAD_ON_AUDIO_PRE_ROLL = true;
        private static readonly bool ENABLE_VARIABLE_MIXER_CATCH_UP = true;
        /// <summary>
        /// This value is computed once, when the type is initialized.
        /// </summary>
        private static readonly int MIXER_TICK_MILLISECONDS =
            ZalreLia.Audio.Processing.MixerLoopPlanner.GetTickMilliseconds(MIXER_FRAME_MILLISECONDS, MIXER_MIN_TICK_FRAME_COUNT);
        private static readonly bool ENABLE_OTHER_AUDIO_IMMEDIATE_DIAGNOSTICS = false;
        private static readonly bool ENABLE_MIXER_INPUT_LEVEL_IMMEDIATE_DIAGNOSTICS = false;
        private static readonly bool ENABLE_MIXER_FRAME_AVAILABILITY_IMMEDIATE_DIAGNOSTICS = false;
        private static readonly bool SAVE_RECOGNITION_AUDIO_LOCALLY_FOR_DIAGNOSTICS = false;
        private static readonly bool ENABLE_RECOGNITION_PERF_LOGGING = true;

        private readonly struct MixerInputLevel
        {
            private const double MinimumDisplayDbfs = -120.0;

            /// <summary>
            /// Zero samples or a zero peak map to the floor, which avoids Log10(0). For example, 4
            /// samples of 16384 give an RMS of 16384 and 20·log10(16384/32767) ≈ -6.0 dBFS. Results
            /// below -120 are clamped to -120.
            /// </summary>
            public MixerInputLevel(long sumSquares, int sampleCount, int peak)
            {
                SampleCount = sampleCount;
                RmsDbfs = sampleCount == 0
                    ? MinimumDisplayDbfs
                    : Math.Max(
                        MinimumDisplayDbfs,
                        20.0 * Math.Log10(
                            Math.Sqrt((double)sumSquares / sampleCount) / 32767.0));
                PeakDbfs = peak == 0
                    ? MinimumDisplayDbfs
                    : Math.Max(
                        MinimumDisplayDbfs,
                        20.0 * Math.Log10(peak / 32767.0));
            }

            public int SampleCount { get; }
            public double RmsDbfs { get; }
            public double PeakDbfs { get; }
        }

        public enum VAD_STATUS
        {
            VAD_OFF,
            VAD_ON,
            REMARK_ON,
            REMARK_FIN,
        }
    }
}
