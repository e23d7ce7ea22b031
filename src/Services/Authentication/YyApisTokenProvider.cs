/*
 * Gets an access token for the VELVERO APIs and caches it per user object, schema version and
 * authentication-token generation. A call goes through AuthenticationTokenCoordinator, which
 * supplies the user. The token is reused until ten seconds before it expires; otherwise a new one
 * is fetched, checked and stored. Fetch, check and store all run under one lock, so callers that
 * arrive at the same time wait and then find the new token in the cache. Trace lines record token
 * presence and length but not the token itself.
 */
using System.Diagnostics;
using ZalreLia.Enumes;
using ZalreLia.Models;
using System.Net;
using ZalreLia.Network.Diagnostics;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Services.Authentication;

internal static class YyApisTokenProvider
{
    /// <summary>
    /// Applied in both directions: a cached token stops being reused 10 s before expiry, and a new
    /// token is rejected if it expires within 10 s.
    /// </summary>
    private static readonly TimeSpan ExpirationSafetyMargin = TimeSpan.FromSeconds(10);
    private static readonly object CacheLock = new();
    private static string cachedAccessToken = string.Empty;
    private static DateTimeOffset cachedExpirationUtc = DateTimeOffset.MinValue;
    private static UserInfo cachedUser;
    private static SchemaVersionEnum? cachedVersion;
    /// <summary>
    /// -1 matches no coordinator generation, so a cleared cache is never reused.
    /// </summary>
    private static long cachedAuthenticationTokenGeneration = -1;

    public static string GetAccessToken()
    {
        return AuthenticationTokenCoordinator.Execute(GetAccessTokenCore);
    }

    internal static string GetDiagnosticSnapshot()
    {
        // This lock is also taken inside GetAccessTokenCore; C# locks are reentrant, so calling it
        // from there does not deadlock.
        lock (CacheLock)
        {
            return $"cachedTokenPresent={!string.IsNullOrWhiteSpace(cachedAccessToken)} " +
                   $"cachedTokenLength={cachedAccessToken.Length} " +
                   $"expiresAtUtc={cachedExpirationUtc:O} " +
                   $"remainingSec={(cachedExpirationUtc - DateTimeOffset.UtcNow).TotalSeconds:F0} " +
                   $"cachedGeneration={cachedAuthenticationTokenGeneration} " +
                   $"currentGeneration={AuthenticationTokenCoordinator.CurrentGeneration}";
        }
    }

    /// <summary>
    /// After Clear, the empty token makes CanReuse false, so the next call fetches a new token.
    /// </summary>
    public static void Clear()
    {
        lock (CacheLock)
        {
            cachedAccessToken = string.Empty;
            cachedExpirationUtc = DateTimeOffset.MinValue;
            cachedUser = null;
            cachedVersion = null;
            cachedAuthenticationTokenGeneration = -1;
        }
    }
    private static string GetAccessTokenCore(UserInfo user)
    {
        lock (CacheLock)
        {
            var now = DateTimeOffset.UtcNow;
            // The lock is held from here until the end, so the server call below also runs under
            // it.
            if (CanReuse(user, now))
            {
                Trace.WriteLine("YYAPIsAuth[TokenReady] source=cache " + GetDiagnosticSnapshot());
                return cachedAccessToken;
            }

            var apiContext = new ApiContext(user.Version);
            var headers = AuthenticatedRequestHeaders.Create(user);
            var attemptId = Guid.NewGuid().ToString("N");
            var stopwatch = Stopwatch.StartNew();
            Trace.WriteLine(
                $"YYAPIsAuth[TokenStart] attempt={attemptId} endpoint={YyApisAuthenticationDiagnostics.Endpoint(apiContext.YyApisToken.RequestUrl)} " +
                $"schema={user.Version} generation={AuthenticationTokenCoordinator.CurrentGeneration} " +
                $"userCodePresent={!string.IsNullOrWhiteSpace(user.UserCode)} " +
                $"yyTokenPresent={!string.IsNullOrWhiteSpace(user.Token)}");

            var response = apiContext.YyApisToken.GetWithHeaderCall(headers);
            // Built before the success check so that the failure log, the invalid-token log and
            // the success trace all carry the same fields.
            var diagnostics =
                $"attempt={attemptId} elapsedMs={stopwatch.ElapsedMilliseconds} " +
                $"status={(int)response.StatusCode} success={response.Success} " +
                $"dataPresent={response.Data != null} " +
                $"accessTokenPresent={!string.IsNullOrWhiteSpace(response.Data?.access_token)} " +
                $"accessTokenLength={response.Data?.access_token?.Length ?? 0} " +
                $"iatUtc={response.Data?.iat.ToUniversalTime():O} " +
                $"expUtc={response.Data?.exp.ToUniversalTime():O} " +
                $"serverCode={YyApisAuthenticationDiagnostics.ServerCode(response.Data?.error_code)}";

            // A failed response throws and leaves the existing cache as it was.
            if (!response.Success || response.StatusCode != HttpStatusCode.OK || response.Data == null)
            {
                ClsLog.Error($"YYAPIsAuth[TokenFailed] {diagnostics}");
                throw new InvalidOperationException(
                    $"Failed to obtain a YYAPIs access token. status={(int)response.StatusCode} attempt={attemptId}");
            }

            try
            {
                // Validation errors are logged with the diagnostics and then thrown again, so
                // nothing is cached.
                Validate(response.Data, now);
            }
            catch (Exception ex)
            {
                ClsLog.Error($"YYAPIsAuth[TokenInvalid] {diagnostics} reason={ex.Message}");
                throw;
            }

            // The cache is updated only after validation passes, and the entry is tied to the
            // user, version and generation that were current at fetch time.
            cachedAccessToken = response.Data.access_token;
            cachedExpirationUtc = response.Data.exp.ToUniversalTime();
            cachedUser = user;
            cachedVersion = user.Version;
            cachedAuthenticationTokenGeneration = AuthenticationTokenCoordinator.CurrentGeneration;
            ClsLog.Info($"YYAPIs token refreshed. expiresAtUtc={cachedExpirationUtc:O}");
            Trace.WriteLine("YYAPIsAuth[TokenReady] source=fetch " + diagnostics + " " + GetDiagnosticSnapshot());
            return cachedAccessToken;
        }
    }

    /// <summary>
    /// All conditions must hold. For example, with expiry at 12:00:00 UTC the token is reused
    /// through 11:59:49 and fetched again from 11:59:50. A new UserInfo object with the same values
    /// also causes a new fetch.
    /// </summary>
    private static bool CanReuse(UserInfo user, DateTimeOffset nowUtc)
    {
        return !string.IsNullOrWhiteSpace(cachedAccessToken) &&
               ReferenceEquals(cachedUser, user) &&
               cachedVersion == user.Version &&
               cachedAuthenticationTokenGeneration == AuthenticationTokenCoordinator.CurrentGeneration &&
               nowUtc < cachedExpirationUtc.Subtract(ExpirationSafetyMargin);
    }

    private static void Validate(YyApisTokenModel token, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(token.access_token))
        {
            throw new InvalidOperationException("The YYAPIs access-token response is empty.");
        }

        // An unset exp is rejected. An unset iat skips the lifetime check, and otherwise exp must
        // come after iat.
        if (token.exp == DateTimeOffset.MinValue ||
            token.exp.ToUniversalTime() <= nowUtc.Add(ExpirationSafetyMargin))
        {
            throw new InvalidOperationException("The YYAPIs access-token response is already expired or too close to expiration.");
        }

        if (token.iat != DateTimeOffset.MinValue && token.exp <= token.iat)
        {
            throw new InvalidOperationException("The YYAPIs access-token lifetime is invalid.");
        }
    }
}
