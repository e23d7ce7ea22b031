/*
 * The outcome of one AI text request: either the answer's text, or the MiniSummaryFailure that
 * ended it, with the wait the service asked for before a retry. UserMessage is the line shown to
 * the user for a failure.
 */
using System.Diagnostics.CodeAnalysis;
using ZalreLia.Contanst;

namespace ZalreLia.Services.AI;

/// <summary>
/// Builds results only through the two factories: Succeeded stores text with no failure and no
/// retry wait, while Failed stores no text, so callers read the answer through TryGetText and
/// branch on Failure otherwise.
/// </summary>
internal sealed class MiniSummaryResult
{
    /// <summary>
    /// Null whenever the result was built by Failed; TryGetText relies on that to report failure.
    /// </summary>
    private readonly string? text;

    private MiniSummaryResult(string? text, MiniSummaryFailure failure, TimeSpan? retryAfter)
    {
        this.text = text;
        Failure = failure;
        RetryAfter = retryAfter;
    }

    public MiniSummaryFailure Failure { get; }

    public TimeSpan? RetryAfter { get; }

    public static MiniSummaryResult Succeeded(string text) => new(text, MiniSummaryFailure.None, null);

    /// <summary>
    /// retryAfter defaults to null, meaning the service gave no wait before a retry.
    /// </summary>
    public static MiniSummaryResult Failed(MiniSummaryFailure failure, TimeSpan? retryAfter = null) =>
        new(null, failure, retryAfter);

    /// <summary>
    /// Returns true exactly when the stored text is non-null, and the attribute lets callers use
    /// text without a null check after a true result.
    /// </summary>
    public bool TryGetText([NotNullWhen(true)] out string? text)
    {
        text = this.text;
        return text is not null;
    }

    /// <summary>
    /// None yields an empty string, two failures share the setup message, and any unlisted failure
    /// falls to the generic retry message.
    /// </summary>
    public string UserMessage => Failure switch
    {
        MiniSummaryFailure.None => string.Empty,
        MiniSummaryFailure.ConfigurationMissing or MiniSummaryFailure.CredentialsRejected =>
            "AIの利用設定が完了していません。管理者に確認してください。",
        MiniSummaryFailure.Canceled => "AIの処理をキャンセルしました。",
        MiniSummaryFailure.TimedOut => "AIの応答がタイムアウトしました。時間をおいて再度お試しください。",
        MiniSummaryFailure.RateLimited => "AIが混み合っています。しばらくしてから再度お試しください。",
        MiniSummaryFailure.InputEmpty => "要約する発言がありません。",
        MiniSummaryFailure.InputLimit => "対象の発言が長すぎます。要約範囲を短くしてください。",
        MiniSummaryFailure.ContentFiltered => "AIの利用ポリシーにより、この内容は処理できませんでした。",
        MiniSummaryFailure.OutputTokenLimit => "AIの結果が長くなりすぎたため、完了できませんでした。",
        MiniSummaryFailure.ProxyAuthenticationRequired => MessageDefault.ProxyAuthenticationRequired,
        MiniSummaryFailure.TransportFailure => "AIに接続できませんでした。ネットワークを確認してください。",
        MiniSummaryFailure.UsageLimitReached => MessageDefault.LimitChatgptDay,
        _ => "AIの処理に失敗しました。再度お試しください。",
    };
}
