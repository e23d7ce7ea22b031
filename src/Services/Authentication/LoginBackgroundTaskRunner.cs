/*
 * Runs the background work of a login attempt as one session. Only one session is current at a
 * time. Start makes a new session current and cancels the old one, and Cancel retires whichever
 * session is current. Operations run in parallel on the thread pool and check the session before
 * they start. They apply results through TryApply, so a newer session or a user change can never
 * be overwritten by stale work.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZalreLia.Services.Authentication;

internal sealed class LoginBackgroundTaskRunner
{
    private readonly object syncRoot = new();
    /// <summary>
    /// This is null after Cancel, and both IsCurrent and TryApply treat that as not current.
    /// </summary>
    private Session current;

    internal sealed class Session
    {
        private readonly LoginBackgroundTaskRunner owner;
        private readonly Func<bool> isUserCurrent;
        internal readonly CancellationTokenSource Cancellation = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps code that awaits Completion from running inline on
        /// the thread that completes the session.
        /// </summary>
        internal readonly TaskCompletionSource<bool> Finished =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        internal Session(LoginBackgroundTaskRunner owner, Func<bool> isUserCurrent)
        {
            this.owner = owner;
            this.isUserCurrent = isUserCurrent;
            // The token is captured once, so reads after Retire disposes the source do not touch
            // the disposed CancellationTokenSource.
            Token = Cancellation.Token;
        }

        public CancellationToken Token { get; }
        public Task Completion => Finished.Task;
        public bool IsCurrent
        {
            get
            {
                // The session is current only if it is still the runner's session, is not
                // cancelled, and the user predicate is true. All three are read under the runner
                // lock.
                lock (owner.syncRoot)
                    return ReferenceEquals(owner.current, this) && !Token.IsCancellationRequested && isUserCurrent();
            }
        }

        public bool TryApply(Action apply)
        {
            lock (owner.syncRoot)
            {
                // Check and apply share one lock hold, so Start or Cancel cannot replace the
                // session between the test and the action.
                if (!ReferenceEquals(owner.current, this) || Token.IsCancellationRequested || !isUserCurrent())
                    return false;
                apply();
                return true;
            }
        }
    }

    public Session Start(Func<bool> isUserCurrent, Action<Exception> onError, params Func<Session, Task>[] operations)
    {
        if (isUserCurrent == null) throw new ArgumentNullException(nameof(isUserCurrent));
        if (operations == null || operations.Any(operation => operation == null))
            throw new ArgumentNullException(nameof(operations));

        var session = new Session(this, isUserCurrent);
        Session superseded;
        // The swap happens under the lock, but Retire runs after it is released, so cancellation
        // callbacks never run while the runner lock is held.
        lock (syncRoot)
        {
            superseded = current;
            current = session;
        }
        Retire(superseded);
        _ = Task.WhenAll(operations.Select(operation => Task.Run(async () =>
        {
            try
            {
                // An operation that starts after the session was replaced does not run at all.
                if (session.IsCurrent) await operation(session).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!session.IsCurrent)
            {
                // Cancellation after a replacement is intentionally silent.
            }
            catch (Exception ex)
            {
                // Every other exception, including a cancellation while the session is still
                // current, goes to onError. Errors thrown by onError are discarded, so every task
                // ends without faulting.
                try { onError?.Invoke(ex); }
                catch { }
            }
        }))).ContinueWith(_ => session.Finished.TrySetResult(true),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        return session;
    }

    public void Cancel()
    {
        Session active;
        lock (syncRoot)
        {
            active = current;
            current = null;
        }
        // Every session stops being current, and its operations are cancelled.
        Retire(active);
    }

    private static void Retire(Session session)
    {
        if (session == null) return;
        session.Cancellation.Cancel();
        // Disposal waits for the session's operations to finish, so they can still observe the
        // token without the source being disposed under them.
        session.Completion.ContinueWith(_ => session.Cancellation.Dispose(),
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }
}
