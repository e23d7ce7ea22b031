/*
 * Stand-in for Microsoft.CognitiveServices.Speech (the Azure cloud speech SDK), which cannot be had
 * here. It keeps the token, region, language and voice it is given and plays nothing: a synthesis
 * with a token raises WordBoundary for each word of the text, in step with the time the word would
 * take to say (offsets from the text, durations from the word's length), and then completes with
 * SynthesizingAudioCompleted. StopSpeakingAsync and Dispose end a pending synthesis early, which
 * then ends Canceled, as does a synthesis without a token.
 */
namespace Microsoft.CognitiveServices.Speech;

public enum PropertyId { SpeechServiceResponse_SynthesisEventsSyncToAudio }

public enum ResultReason { Canceled, SynthesizingAudioCompleted }

public enum SpeechSynthesisBoundaryType { Word }

public sealed class SpeechConfig
{
    private SpeechConfig(string authorizationToken, string region)
    {
        AuthorizationToken = authorizationToken;
        Region = region;
    }

    internal string AuthorizationToken { get; }
    internal string Region { get; }

    public string? SpeechSynthesisLanguage { get; set; }
    public string? SpeechSynthesisVoiceName { get; set; }

    public static SpeechConfig FromAuthorizationToken(string authorizationToken, string region) => new(authorizationToken, region);

    /// <summary>Word events are always raised in step with the time the words take.</summary>
    public void SetProperty(PropertyId id, string value)
    {
    }
}

public sealed class SpeechSynthesisWordBoundaryEventArgs : EventArgs
{
    internal SpeechSynthesisWordBoundaryEventArgs(uint textOffset, uint wordLength, TimeSpan duration)
    {
        TextOffset = textOffset;
        WordLength = wordLength;
        Duration = duration;
    }

    public SpeechSynthesisBoundaryType BoundaryType => SpeechSynthesisBoundaryType.Word;
    public uint TextOffset { get; }
    public uint WordLength { get; }
    public TimeSpan Duration { get; }
}

public sealed class SpeechSynthesisResult : IDisposable
{
    internal SpeechSynthesisResult(ResultReason reason, string errorDetails)
    {
        Reason = reason;
        ErrorDetails = errorDetails;
    }

    public ResultReason Reason { get; }
    internal string ErrorDetails { get; }

    public void Dispose()
    {
    }
}

public sealed class SpeechSynthesisCancellationDetails
{
    private SpeechSynthesisCancellationDetails(string errorDetails) => ErrorDetails = errorDetails;

    public string ErrorDetails { get; }

    public static SpeechSynthesisCancellationDetails FromResult(SpeechSynthesisResult result) => new(result.ErrorDetails);
}

public sealed class SpeechSynthesizer : IDisposable
{
    /// <summary>The time one character of a word takes to say.</summary>
    private static readonly TimeSpan CharacterDuration = TimeSpan.FromMilliseconds(60);

    private readonly SpeechConfig config;
    private TaskCompletionSource stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool disposed;

    public SpeechSynthesizer(SpeechConfig config) => this.config = config;

    public event EventHandler<SpeechSynthesisWordBoundaryEventArgs>? WordBoundary;

    /// <summary>Runs off the caller's thread, as the service's events do.</summary>
    public Task<SpeechSynthesisResult> SpeakTextAsync(string text)
    {
        var stopping = stopped.Task;
        return Task.Run(async () =>
        {
            if (string.IsNullOrWhiteSpace(config.AuthorizationToken))
            {
                return new SpeechSynthesisResult(ResultReason.Canceled, $"No authorization token for the speech service in region '{config.Region}'.");
            }

            foreach (var (offset, length) in Words(text))
            {
                if (stopping.IsCompleted)
                {
                    break;
                }

                var duration = CharacterDuration * length;
                WordBoundary?.Invoke(this, new SpeechSynthesisWordBoundaryEventArgs((uint)offset, (uint)length, duration));
                await Task.WhenAny(Task.Delay(duration), stopping).ConfigureAwait(false);
            }

            return stopping.IsCompleted
                ? new SpeechSynthesisResult(ResultReason.Canceled, "The synthesis was stopped.")
                : new SpeechSynthesisResult(ResultReason.SynthesizingAudioCompleted, "");
        });
    }

    /// <summary>Ends the synthesis under way; a later one speaks again.</summary>
    public Task StopSpeakingAsync()
    {
        if (!disposed)
        {
            Interlocked.Exchange(ref stopped, new(TaskCreationOptions.RunContinuationsAsynchronously)).TrySetResult();
        }
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        disposed = true;
        stopped.TrySetResult();
    }

    /// <summary>
    /// The offset and length of each word: a run of letters, digits and marks, where each kana or
    /// Han character, written without spaces, is a word of its own.
    /// </summary>
    private static IEnumerable<(int Offset, int Length)> Words(string text)
    {
        var start = -1;
        for (var index = 0; index <= text.Length; index++)
        {
            var c = index < text.Length ? text[index] : ' ';
            var inWord = char.IsLetterOrDigit(c) || char.IsSurrogate(c) || char.GetUnicodeCategory(c) is System.Globalization.UnicodeCategory.NonSpacingMark or System.Globalization.UnicodeCategory.SpacingCombiningMark;
            var unspaced = c is >= '\u3040' and <= '\u30FF' or >= '\u3400' and <= '\u9FFF' or >= '\uF900' and <= '\uFAFF';
            if (start >= 0 && (!inWord || unspaced))
            {
                yield return (start, index - start);
                start = -1;
            }
            if (inWord)
            {
                if (unspaced)
                {
                    yield return (index, 1);
                }
                else if (start < 0)
                {
                    start = index;
                }
            }
        }
    }
}
