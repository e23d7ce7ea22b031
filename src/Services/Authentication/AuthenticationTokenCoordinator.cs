/*
 * Serializes every use and change of the signed-in user's access token under one lock. Callers
 * pass in the user they started with. An operation runs only while that same object is still
 * AppContext.User, and a response token is adopted only if nothing else changed the token during
 * the request. A generation counter counts token changes for the tracked user and resets to 0 when
 * a different user object becomes tracked.
 */
using System;
using System.Threading;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;

namespace ZalreLia.Services.Authentication;

internal static class AuthenticationTokenCoordinator
{
    // One lock guards the non-atomic UserInfo switch, token comparison, and
    // mutation.
    private static readonly object SyncRoot = new();
    /// <summary>
    /// This is the user whose token changes the generation counter is counting.
    /// </summary>
    private static UserInfo trackedUser;
    private static long generation;

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read without taking SyncRoot.
    /// </summary>
    internal static long CurrentGeneration => Interlocked.Read(ref generation);

    public static T Execute<T>(Func<UserInfo, T> operation)
    {
        if (operation == null) throw new ArgumentNullException(nameof(operation));
        lock (SyncRoot)
        {
            var user = AppContext.User ??
                throw new InvalidOperationException("YY authentication token cannot be used before login.");
            EnsureTrackedUser(user);
            // The operation runs while the lock is held, so token reads and writes inside it
            // cannot interleave with any other coordinator call.
            return operation(user);
        }
    }

    // A signed-out or superseded caller gets the expired result.
    internal static T ExecuteForUser<T>(UserInfo expectedUser, Func<T> operation, Func<T> expired)
    {
        lock (SyncRoot)
        {
            // The comparison is by reference. A new login creates a different UserInfo object,
            // even when the user code is the same.
            if (expectedUser == null || !ReferenceEquals(AppContext.User, expectedUser))
                return expired();
            EnsureTrackedUser(expectedUser);
            return operation();
        }
    }

    // Authentication and its resulting response-token adoption form one worker
    // operation. UpdateToken remains independently atomic for token-only callers.
    internal static Result<T> ExecuteRequest<T>(UserInfo expectedUser,
        Func<string, Result<T>> send, Func<T, string> responseToken)
    {
        if (send == null) throw new ArgumentNullException(nameof(send));
        if (responseToken == null) throw new ArgumentNullException(nameof(responseToken));
        lock (SyncRoot)
        {
            if (expectedUser == null || !ReferenceEquals(AppContext.User, expectedUser))
                throw new OperationCanceledException("The login session has changed.");
            EnsureTrackedUser(expectedUser);
            // The lock is held for the whole send. Because Monitor locks are re-entrant, an
            // UpdateToken call made inside send on the same thread still runs and bumps the
            // generation.
            var requestGeneration = generation;
            var token = expectedUser.Token;
            var result = send(token);
            // The token is adopted only if the user, the generation and the sent token are all
            // unchanged and the call returned 200 with data. For example, if send itself updated
            // the token from generation 2 to 3, the returned token is discarded.
            if (ReferenceEquals(AppContext.User, expectedUser) && requestGeneration == generation &&
                expectedUser.Token == token && result != null && result.Success &&
                result.StatusCode == System.Net.HttpStatusCode.OK && result.Data != null)
                UpdateTokenUnderLock(expectedUser, responseToken(result.Data), "authenticated-request");
            return result;
        }
    }

    public static void UpdateToken(UserInfo user, string token, string source)
    {
        // The user must be current and the token non-blank. Otherwise the call does nothing.
        if (user == null || !ReferenceEquals(AppContext.User, user) || string.IsNullOrWhiteSpace(token))
            return;
        lock (SyncRoot)
        {
            EnsureTrackedUser(user);
            UpdateTokenUnderLock(user, token, source);
        }
    }

    /// <summary>
    /// This does not take SyncRoot itself, so callers must already hold it, as UpdateToken and
    /// ExecuteRequest do.
    /// </summary>
    public static void UpdateTokenUnderLock(UserInfo user, string token, string source)
    {
        if (user == null || !ReferenceEquals(AppContext.User, user) || string.IsNullOrWhiteSpace(token))
            return;
        EnsureTrackedUser(user);
        // An identical token neither changes the generation nor writes a trace. A new token moves
        // the generation by one, for example from 3 to 4.
        if (string.Equals(user.Token, token, StringComparison.Ordinal))
            return;
        user.Token = token;
        generation++;
        DiagnosticTrace.Trace($"{DateTime.Now:HH:mm:ss:fff} | YYToken state=updated generation={generation} source={source}");
    }

    /// <summary>
    /// The tracked user is cleared only if it is still this user. As a result, the next
    /// EnsureTrackedUser for a user starts again at generation 0.
    /// </summary>
    internal static void ReleaseUser(UserInfo user) => Interlocked.CompareExchange(ref trackedUser, null, user);

    private static void EnsureTrackedUser(UserInfo user)
    {
        // A user that is not current is never adopted. Switching to a newly current user resets
        // the generation to 0.
        if (ReferenceEquals(trackedUser, user)) return;
        if (!ReferenceEquals(AppContext.User, user)) return;
        trackedUser = user;
        generation = 0;
        if (!ReferenceEquals(AppContext.User, user))
            ReleaseUser(user);
        DiagnosticTrace.Trace($"{DateTime.Now:HH:mm:ss:fff} | YYToken state=session-changed generation=0");
    }
}
