/*
 * Hands out temporary S3 credentials fetched from the app's API for the current user and keeps one
 * set in memory, keyed by user code, group code and schema version. Each lookup runs inside
 * AuthenticationTokenCoordinator.Execute, which supplies the user, and under a single lock, so a
 * caller that waits on the lock finds the set an earlier caller just stored. Cached credentials
 * are served until the refresh time or until a caller's required validity would run past the
 * expiry; then a new set is requested, validated and stored. Invalidate drops only the
 * credentials, while Clear also forgets the user.
 */
using System.Net;
using System.Net.Http;

using ZalreLia.Enumes;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services.Authentication;

namespace ZalreLia.Services.Networking;

/// <summary>
/// Obtains and caches user-scoped temporary AWS S3 credentials in memory.
/// </summary>
internal static class AwsS3CredentialProvider
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Query string appended to the credentials request.
    /// </summary>
    private const string ClientAppQuery = "?client_app=yydesktopcaption";
    private static AwsS3CredentialsModel? cachedCredentials;
    private static string? cachedUserCode;
    private static string? cachedGroupCode;
    private static SchemaVersionEnum? cachedVersion;
    /// <summary>
    /// Both times start at MinValue, so now &lt; refreshAtUtc is false and the first call always
    /// fetches.
    /// </summary>
    private static DateTimeOffset refreshAtUtc = DateTimeOffset.MinValue;
    private static DateTimeOffset expiresAtUtc = DateTimeOffset.MinValue;
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan ImmediateCacheStatusInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// While this is false, WriteImmediateDiagnostic returns at once, so status and failure
    /// messages are formatted but never written.
    /// </summary>
    private static readonly bool EnableImmediateDiagnostics = false;
    /// <summary>
    /// Zero ticks equals DateTimeOffset.MinValue, which WriteImmediateTokenStatus treats as never
    /// written.
    /// </summary>
    private static long lastImmediateCacheStatusUtcTicks;

    /// <summary>
    /// Returns cached credentials, refreshing them only when they are absent or due for renewal.
    /// </summary>
    public static AwsS3CredentialsModel GetCredentials() => GetCredentials(TimeSpan.Zero);

    /// <summary>
    /// Returns credentials with at least the requested remaining validity.
    /// </summary>
    /// <param name="minimumValidity">The remaining validity required by the consumer.</param>
    public static AwsS3CredentialsModel GetCredentials(TimeSpan minimumValidity)
    {
        return AuthenticationTokenCoordinator.Execute(user =>
        {
            lock (SyncRoot)
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Every condition must hold. For example, with the expiry at T+600s and
            // minimumValidity of 15 minutes, the cache is skipped even before the refresh time.
            if (cachedCredentials is not null &&
                string.Equals(cachedUserCode, user.UserCode, StringComparison.Ordinal) &&
                string.Equals(cachedGroupCode, user.GroupCode, StringComparison.Ordinal) &&
                cachedVersion == user.Version &&
                now < refreshAtUtc &&
                now.Add(minimumValidity) < expiresAtUtc)
            {
                WriteImmediateTokenStatus("cache", now, force: false);
                return cachedCredentials;
            }

            // The reason labels only the status line and does not affect what happens next.
            string refreshReason = cachedCredentials is null ? "missing" : now >= refreshAtUtc ? "refresh-due" : "minimum-validity";
            WriteImmediateTokenStatus($"refresh-requested reason={refreshReason}", now, force: true);

            ApiContext api = new(user.Version);
            Dictionary<string, string> headers = AuthenticatedRequestHeaders.Create(user);
            Result<AwsS3CredentialsModel> result;
            try
            {
                // HTTP 200 is the only accepted status; an exception is rethrown after the
                // diagnostic, leaving the cache as it was.
                result = api.AwsS3Credentials.GetWithHeaderCall(headers, [HttpStatusCode.OK], ClientAppQuery);
            }
            catch (Exception ex)
            {
                WriteImmediateDiagnostic($"S3Token refresh-failed exception={ex.GetType().Name} hresult=0x{ex.HResult:X8}");
                throw;
            }

            // A failed response leaves every cached field untouched and throws, so callers never
            // get partial credentials.
            if (!result.Success || result.StatusCode != HttpStatusCode.OK || result.Data is null)
            {
                WriteImmediateDiagnostic($"S3Token refresh-failed status={(int)result.StatusCode} hasData={result.Data is not null}");
                throw new InvalidOperationException($"Failed to obtain temporary S3 credentials. status={(int)result.StatusCode} message={result.Message}");
            }

            // Validation runs before storing, so an incomplete response never enters the cache.
            Validate(result.Data);

            cachedCredentials = result.Data;
            cachedUserCode = user.UserCode;
            cachedGroupCode = user.GroupCode;
            cachedVersion = user.Version;
            // Expiry is measured from when the request started, not when the response arrived,
            // which places it slightly early.
            expiresAtUtc = CalculateExpiration(result.Data, now);
            refreshAtUtc = CalculateRefreshTime(result.Data, now, expiresAtUtc);
            WriteImmediateTokenStatus("refreshed", now, force: true);

            return cachedCredentials;
        }
        });
    }

    /// <summary>
    /// Clears the in-memory credential cache.
    /// </summary>
    public static void Clear()
    {
        lock (SyncRoot)
        {
            cachedCredentials = null;
            cachedUserCode = null;
            cachedGroupCode = null;
            cachedVersion = null;
            refreshAtUtc = DateTimeOffset.MinValue;
            expiresAtUtc = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// Invalidates the cache after AWS rejects the current credentials.
    /// Callers must retry through <see cref="GetCredentials()"/> or the AWS credential provider.
    /// </summary>
    public static void Invalidate()
    {
        lock (SyncRoot)
        {
            WriteImmediateDiagnostic("S3Token invalidated after an AWS authentication failure; refresh will occur on the next S3 operation.");
            cachedCredentials = null;
            // User, group and version are kept, but with the credentials null the next
            // GetCredentials always fetches.
            refreshAtUtc = DateTimeOffset.MinValue;
            expiresAtUtc = DateTimeOffset.MinValue;
        }
    }

    private static void Validate(AwsS3CredentialsModel credentials)
    {
        if (string.IsNullOrWhiteSpace(credentials.access_key_id) ||
            string.IsNullOrWhiteSpace(credentials.secret_access_key) ||
            string.IsNullOrWhiteSpace(credentials.session_token))
        {
            throw new InvalidOperationException("The temporary S3 credential response is incomplete.");
        }

        // expires_in must be positive because it bounds the expiry and sets the fallback refresh
        // interval.
        if (credentials.expires_in <= 0)
        {
            throw new InvalidOperationException("The temporary S3 credential expiration is invalid.");
        }
    }

    private static DateTimeOffset CalculateExpiration(AwsS3CredentialsModel credentials, DateTimeOffset receivedAtUtc)
    {
        // Example: expires_in 3600 received at T gives T+3600s; a parseable reported expiration of
        // T+3000s wins as the earlier one, while T+4000s, a time already past, or an unparseable
        // value leaves T+3600s.
        DateTimeOffset conservativeExpiration = receivedAtUtc.AddSeconds(credentials.expires_in);
        DateTimeOffset effectiveExpiration = conservativeExpiration;

        if (DateTimeOffset.TryParse(credentials.expiration, out DateTimeOffset expiration) &&
            expiration.ToUniversalTime() > receivedAtUtc)
        {
            DateTimeOffset reportedExpiration = expiration.ToUniversalTime();
            effectiveExpiration = reportedExpiration < conservativeExpiration
                ? reportedExpiration
                : conservativeExpiration;
        }

        return effectiveExpiration;
    }

    private static DateTimeOffset CalculateRefreshTime(
        AwsS3CredentialsModel credentials,
        DateTimeOffset receivedAtUtc,
        DateTimeOffset effectiveExpiration)
    {
        // Example: expiry T+3600s refreshes at T+3510s; with expires_in 60 the margin time T-30s
        // is not after T, so refresh falls back to T+30s, half the lifetime and at least one
        // second.
        DateTimeOffset marginRefreshTime = effectiveExpiration - RefreshMargin;
        if (marginRefreshTime <= receivedAtUtc)
        {
            return receivedAtUtc.AddSeconds(Math.Max(1, credentials.expires_in / 2));
        }

        return marginRefreshTime;
    }

    private static void WriteImmediateTokenStatus(string state, DateTimeOffset now, bool force)
    {
        // Cache hits log at most once per 60 seconds; forced states always log and restart that
        // interval.
        if (!force)
        {
            DateTimeOffset lastStatus = new(Interlocked.Read(ref lastImmediateCacheStatusUtcTicks), TimeSpan.Zero);
            if (lastStatus != DateTimeOffset.MinValue && now - lastStatus < ImmediateCacheStatusInterval)
            {
                return;
            }
        }

        Interlocked.Exchange(ref lastImmediateCacheStatusUtcTicks, now.UtcTicks);
        // Remaining seconds are rounded down and clamped at zero, so 89.7 s gives 89 and an expiry
        // already past gives 0.
        int remainingSeconds = Math.Max(0, (int)Math.Floor((expiresAtUtc - now).TotalSeconds));
        WriteImmediateDiagnostic(
            $"S3Token state={state} expiresAtUtc={expiresAtUtc:O} refreshAtUtc={refreshAtUtc:O} remainingSeconds={remainingSeconds}");
    }

    private static void WriteImmediateDiagnostic(string message)
    {
        if (!EnableImmediateDiagnostics)
        {
            return;
        }

        ZalreLia.Infrastructure.Logging.DiagnosticTrace.Trace($"{DateTime.Now:HH:mm:ss:fff} | {message}");
    }
}
