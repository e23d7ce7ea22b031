/*
 * Sends user language updates to the web service one at a time on a background worker, keeping
 * only the newest request waiting. Enqueue replaces any waiting request and starts the worker if
 * none is running. The worker posts each request it takes and delivers the result only if no newer
 * request arrived in the meantime. SyncRoot guards pending and workerRunning together.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZalreLia.Models;

namespace ZalreLia.Services.Settings;

internal static class UserLanguageUpdateQueue
{
    private sealed class PendingUpdate
    {
        public required ApiContext ApiContext { get; init; }
        public required string UserCode { get; init; }
        public required string Language { get; init; }
        public required string SecondLanguage { get; init; }
        public Action<Result<UpdateUserLanguage>>? Completed { get; init; }
        public TaskCompletionSource<Result<UpdateUserLanguage>>? Completion { get; init; }
        public CancellationToken CancellationToken { get; init; }
    }

    private static readonly object SyncRoot = new();
    private static PendingUpdate? pending;
    private static bool workerRunning;

    public static void Enqueue(ApiContext apiContext, string userCode, string language,
        string secondLanguage, Action<Result<UpdateUserLanguage>>? completed)
    {
        // A null context is dropped silently here, while EnqueueAsync throws for one.
        if (apiContext is null) return;
        Enqueue(new PendingUpdate
        {
            ApiContext = apiContext,
            UserCode = userCode,
            Language = language,
            SecondLanguage = secondLanguage,
            Completed = completed
        });
    }

    public static async Task<Result<UpdateUserLanguage>> EnqueueAsync(ApiContext apiContext,
        string userCode, string language, string secondLanguage, CancellationToken cancellationToken)
    {
        if (apiContext is null) throw new ArgumentNullException(nameof(apiContext));
        cancellationToken.ThrowIfCancellationRequested();
        // Continuations run asynchronously, so completing the task under the lock or on the worker
        // does not run the caller's code on that thread.
        var completion = new TaskCompletionSource<Result<UpdateUserLanguage>>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancellation ends the awaited task at once. If the worker already took the request, it
        // is still posted, but the result is ignored because the task is already done.
        using var registration = cancellationToken.Register(
            () => completion.TrySetCanceled(cancellationToken));
        Enqueue(new PendingUpdate
        {
            ApiContext = apiContext,
            UserCode = userCode,
            Language = language,
            SecondLanguage = secondLanguage,
            Completion = completion,
            CancellationToken = cancellationToken
        });
        return await completion.Task.ConfigureAwait(false);
    }

    private static void Enqueue(PendingUpdate update)
    {
        lock (SyncRoot)
        {
            // A replaced request never runs. Its awaiter sees cancellation, and a callback-style
            // request is dropped without Completed being called.
            pending?.Completion?.TrySetCanceled();
            pending = update;
            if (workerRunning) return;
            workerRunning = true;
            Task.Run(ProcessQueue);
        }
    }

    private static void ProcessQueue()
    {
        while (true)
        {
            PendingUpdate update;
            lock (SyncRoot)
            {
                // Taking pending, clearing it and resetting workerRunning all happen under one
                // lock. An Enqueue that finds workerRunning true can therefore be sure its request
                // will be picked up.
                update = pending!;
                pending = null;
                if (update is null) { workerRunning = false; break; }
            }
            try
            {
                if (update.CancellationToken.IsCancellationRequested)
                {
                    update.Completion?.TrySetCanceled(update.CancellationToken);
                    continue;
                }
                var result = update.ApiContext.UpdateUserLanguageCommonVersion.PostCall(
                    "\"user_code\":\"{0}\",\"language\":\"{1}\",\"second_language\":\"{2}\"",
                    update.UserCode, update.Language, update.SecondLanguage);
                // If a newer request arrived during the post, this result is stale. The awaiter is
                // cancelled and Completed is not called, even though the server already received
                // the post.
                bool superseded;
                lock (SyncRoot)
                    superseded = pending is not null;
                if (!superseded)
                {
                    update.Completion?.TrySetResult(result);
                    update.Completed?.Invoke(result);
                }
                else update.Completion?.TrySetCanceled();
            }
            catch (Exception ex)
            {
                update.Completion?.TrySetException(ex);
                Infrastructure.Logging.ClsLog.Error(ex);
            }
        }
    }
}
