/*
 * Wraps a SpeechToTextRENLANOR as a mixer recognition session. StartAsync runs the blocking start on
 * the thread pool, checks cancellation before and after, and throws with the recognizer's last
 * error on failure. Only on success does it run the started callback. Feed forwards PCM unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalreLia.Audio.Mixer;

namespace ZalreLia.Speech.RenlaNorRecognition
{
    internal sealed class MixerRenlaNorSession : IMixerRecognitionSession
    {
        private readonly Action started;
        private readonly Action disposed;
        internal SpeechToTextRENLANOR Speech { get; }
        public MixerRenlaNorSession(SpeechToTextRENLANOR speech, Action started = null, Action disposed = null)
        {
            Speech = speech;
            this.started = started;
            this.disposed = disposed;
        }
        public async Task StartAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            bool ok = await Task.Run(() => Speech.StartExternalPcm(token)).ConfigureAwait(false);
            // If cancellation arrives while starting, this throws even when the start succeeded.
            token.ThrowIfCancellationRequested();
            if (!ok)
                throw new InvalidOperationException(Speech.MixerLastError ?? "A YYAPIs mixer session could not be started.");
            started?.Invoke();
        }
        public void Feed(byte[] pcm16) => Speech.FeedExternalPcm(pcm16);
        public void Dispose()
        {
            // The disposed callback runs before teardown. The finally makes sure the mixer VAD is
            // released even when Dispose throws.
            disposed?.Invoke();
            try
            {
                Speech.Dispose();
            }
            finally
            {
                Speech.ReleaseMixerVad();
            }
        }
    }
}
