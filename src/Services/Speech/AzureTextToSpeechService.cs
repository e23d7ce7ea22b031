/*
 * Speaks text through the Azure Speech SDK with a locale and voice chosen per language, and
 * forwards word-by-word timing to an optional callback. Each SpeakTextAsync call fetches a fresh
 * authorization token and builds its own synthesizer. It records that synthesizer as the active
 * one under syncRoot, so StopAsync can stop it from another thread, and the synthesizer is
 * disposed when the call ends. Cancellation through the token stops playback and surfaces as
 * OperationCanceledException. Failed synthesis surfaces as InvalidOperationException.
 */
using Microsoft.CognitiveServices.Speech;
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services.Authentication;

namespace ZalreLia.Services.Speech
{
    internal sealed class AzureTextToSpeechService : IDisposable
    {
        private readonly ApiContext apiContext;
        private readonly object syncRoot = new object();
        /// <summary>
        /// Synthesizer of the call currently speaking, or null. That call owns and disposes it;
        /// this field only references it.
        /// </summary>
        private SpeechSynthesizer activeSynthesizer;

        public AzureTextToSpeechService(ApiContext apiContext)
        {
            this.apiContext = apiContext;
        }

        public async Task SpeakTextAsync(
            string text,
            LangEnumes language,
            CancellationToken cancellationToken,
            Action<int, int, TimeSpan> wordBoundary = null)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            // A token is fetched on every call. A missing token, speech_token or region throws
            // before anything is created, using the provider's error text when there is any.
            var tokenModel = AzureSpeechTokenProvider.Get(apiContext);
            if (tokenModel == null || string.IsNullOrWhiteSpace(tokenModel.speech_token) || string.IsNullOrWhiteSpace(tokenModel.region))
            {
                throw new InvalidOperationException(tokenModel?.error_discription ?? "Azure speech token could not be acquired.");
            }

            var speechConfig = SpeechConfig.FromAuthorizationToken(tokenModel.speech_token, tokenModel.region);
            speechConfig.SpeechSynthesisLanguage = TranslationSpeechOptions.ResolveAzureLocale(language);
            var voiceName = TranslationSpeechOptions.ResolveAzureVoice(language);
            if (!string.IsNullOrWhiteSpace(voiceName))
            {
                speechConfig.SpeechSynthesisVoiceName = voiceName;
            }
            // Asks the service to raise synthesis events in step with audio playback, so
            // word-boundary timings match what is heard.
            speechConfig.SetProperty(PropertyId.SpeechServiceResponse_SynthesisEventsSyncToAudio, "true");

            // Created with no audio config, so the SDK plays through the default speaker. It is
            // disposed at method exit, after the finally block has run.
            using var synthesizer = new SpeechSynthesizer(speechConfig);
            EventHandler<SpeechSynthesisWordBoundaryEventArgs> handleWordBoundary = null;
            CancellationTokenRegistration cancelRegistration = default;
            try
            {
                if (wordBoundary != null)
                {
                    handleWordBoundary = delegate(object sender, SpeechSynthesisWordBoundaryEventArgs args)
                    {
                        // Only Word boundaries are forwarded; punctuation and sentence boundaries
                        // are dropped, and nothing is forwarded after cancellation. The callback
                        // runs on an SDK thread and receives the offset and length within the
                        // spoken text.
                        if (!cancellationToken.IsCancellationRequested && args.BoundaryType == SpeechSynthesisBoundaryType.Word)
                        {
                            wordBoundary((int)args.TextOffset, (int)args.WordLength, args.Duration);
                        }
                    };
                    synthesizer.WordBoundary += handleWordBoundary;
                }

                // Registered before the cancellation hook, so StopAsync can reach this synthesizer
                // from the moment cancellation is possible.
                SetActiveSynthesizer(synthesizer);
                // If the token is already cancelled, Register runs the stop at once, and the next
                // line throws before speaking starts.
                cancelRegistration = cancellationToken.Register(() => SafeStopSynthesizer(synthesizer));

                cancellationToken.ThrowIfCancellationRequested();
                using var result = await synthesizer
                    .SpeakTextAsync(text)
                    .ConfigureAwait(false);

                // A stop caused by cancellation ends synthesis early. Checking the token first
                // reports it as a cancellation rather than as a failed result.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                if (result.Reason != ResultReason.SynthesizingAudioCompleted)
                {
                    var details = SpeechSynthesisCancellationDetails.FromResult(result);
                    throw new InvalidOperationException(details?.ErrorDetails ?? $"Azure TTS failed. Reason={result.Reason}");
                }
            }
            finally
            {
                // The registration is disposed first, so the stop callback can no longer run once
                // the synthesizer is about to be disposed.
                cancelRegistration.Dispose();
                if (handleWordBoundary != null)
                {
                    synthesizer.WordBoundary -= handleWordBoundary;
                }
                // Clears the field only if this call's synthesizer is still the active one, so an
                // overlapping newer call keeps its entry.
                ClearActiveSynthesizer(synthesizer);
            }
        }

        /// <summary>
        /// Takes the reference under the lock but awaits outside it. With nothing active, it does
        /// nothing.
        /// </summary>
        public async Task StopAsync()
        {
            SpeechSynthesizer synthesizer;
            lock (syncRoot)
            {
                synthesizer = activeSynthesizer;
            }

            if (synthesizer != null)
            {
                try
                {
                    await synthesizer.StopSpeakingAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                    // The speaking call ended and disposed it; nothing is left to stop.
                }
            }
        }

        /// <summary>
        /// Only forgets the active synthesizer. It neither stops nor disposes it, because
        /// SpeakTextAsync owns it.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                activeSynthesizer = null;
            }
        }

        private void SetActiveSynthesizer(SpeechSynthesizer synthesizer)
        {
            lock (syncRoot)
            {
                activeSynthesizer = synthesizer;
            }
        }

        private void ClearActiveSynthesizer(SpeechSynthesizer synthesizer)
        {
            lock (syncRoot)
            {
                if (activeSynthesizer == synthesizer)
                {
                    activeSynthesizer = null;
                }
            }
        }

        /// <summary>
        /// Runs inside the token's callback and blocks until the stop completes. Any exception is
        /// swallowed, so cancelling never throws from here.
        /// </summary>
        private static void SafeStopSynthesizer(SpeechSynthesizer synthesizer)
        {
            try
            {
                synthesizer?.StopSpeakingAsync().GetAwaiter().GetResult();
            }
            catch
            {
                // Best-effort cancellation only.
            }
        }
    }
}
