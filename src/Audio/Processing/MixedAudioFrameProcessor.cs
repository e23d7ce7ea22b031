/*
 * Routes one mixed frame by the voice-activity result. It records transitions between speech and
 * silence and sends speech frames. On silence it sends the dummy audio or nothing, and the volume
 * meter sees every non-empty frame.
 */
using System;

namespace ZalreLia.Audio.Processing
{
    /// <summary>
    /// VADで無音フレーム時に dummy データを送信し、Google のストリームを維持する。
    /// </summary>
    internal static class MixedAudioFrameProcessor
    {
        public static void Process(
            byte[] buffer,
            bool hasSpeech,
            int currentVadStatus,
            int vadOffStatus,
            int vadOnStatus,
            byte[] dummyAudio,
            Action<int> setRemarkState,
            Action<byte[]> sendAudio,
            Action<byte[]> sendSilenceAudio,
            bool keepGoogleStreamAlive,
            Action<byte[]> updateVolume)
        {
            if (buffer == null || buffer.Length == 0)
            {
                return;
            }

            if (!hasSpeech)
            {
                // On the first silent frame, the real buffer is still sent unless keep-alive is
                // on. Later silent frames send nothing without keep-alive; with keep-alive, every
                // silent frame sends the dummy audio.
                if (currentVadStatus != vadOffStatus)
                {
                    setRemarkState(vadOffStatus);
                    if (!keepGoogleStreamAlive)
                    {
                        sendAudio(buffer);
                    }
                }

                if (keepGoogleStreamAlive)
                {
                    sendSilenceAudio(dummyAudio);
                }
            }
            else
            {
                // Only a change away from the off status is reported as on.
                if (currentVadStatus == vadOffStatus)
                {
                    setRemarkState(vadOnStatus);
                }

                sendAudio(buffer);
            }

            updateVolume(buffer);
        }
    }
}
