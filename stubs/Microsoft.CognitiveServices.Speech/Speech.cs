/*
 * Stand-in for Microsoft.CognitiveServices.Speech (the Azure cloud speech SDK), which cannot be had
 * here. It keeps the settings it is given, but it reaches no speech service: every synthesis ends
 * Canceled with error details saying so, the result the callers already handle for a service they
 * cannot reach.
 */
namespace Microsoft.CognitiveServices.Speech;

public enum PropertyId { SpeechServiceResponse_SynthesisEventsSyncToAudio }

public enum ResultReason { Canceled, SynthesizingAudioCompleted }

public enum SpeechSynthesisBoundaryType { Word }

public sealed class SpeechConfig
{
    private SpeechConfig(string region) => Region = region;

    internal string Region { get; }

    public string? SpeechSynthesisLanguage { get; set; }
    public string? SpeechSynthesisVoiceName { get; set; }

    /// <summary>The token would authorise the service calls; none are made.</summary>
    public static SpeechConfig FromAuthorizationToken(string authorizationToken, string region) => new(region);

    public void SetProperty(PropertyId id, string value)
    {
    }
}

public sealed class SpeechSynthesisWordBoundaryEventArgs : EventArgs
{
    private SpeechSynthesisWordBoundaryEventArgs()
    {
    }

    public SpeechSynthesisBoundaryType BoundaryType { get; }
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
    private readonly SpeechConfig config;

    public SpeechSynthesizer(SpeechConfig config) => this.config = config;

    /// <summary>Raised per spoken word; nothing is spoken here, so handlers are not kept.</summary>
    public event EventHandler<SpeechSynthesisWordBoundaryEventArgs>? WordBoundary
    {
        add { }
        remove { }
    }

    public Task<SpeechSynthesisResult> SpeakTextAsync(string text) =>
        Task.FromResult(new SpeechSynthesisResult(ResultReason.Canceled,
            $"The speech service for region '{config.Region}' cannot be reached: this build has no Azure Speech SDK."));

    public Task StopSpeakingAsync() => Task.CompletedTask;

    public void Dispose()
    {
    }
}
