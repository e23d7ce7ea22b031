/*
 * Keeps only the latest of repeated operations alive. Begin makes a new Session current and
 * retires the previous one by cancelling its token, so older work sees IsCurrent turn false. A
 * Session lets only one operation run at a time, through the lease that TryEnter hands out. Its
 * CancellationTokenSource is disposed only after the scope has retired it and every lease has been
 * released.
 */
using System;
using System.Threading;

namespace ZalreLia.Infrastructure.Threading
{
    internal sealed class LatestOperationScope : IDisposable
    {
        internal sealed class Session
        {
            private readonly LatestOperationScope owner;
            private readonly Func<bool> isContextCurrent;
            private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
            /// <summary>
            /// Starts at 1 for the scope's own hold, which Retire releases; each lease adds one, so
            /// disposal waits for both.
            /// </summary>
            private int references = 1;
            /// <summary>
            /// True while a lease is out; a second TryEnter returns null until that lease is
            /// disposed.
            /// </summary>
            private bool busy;

            internal Session(LatestOperationScope owner, Func<bool> isContextCurrent)
            {
                this.owner = owner;
                // A null condition is replaced by one that always holds, so only replacement or
                // cancellation makes the session obsolete.
                this.isContextCurrent = isContextCurrent ?? (() => true);
                Token = cancellation.Token;
            }

            public CancellationToken Token { get; }

            public bool IsCurrent
            {
                get
                {
                    lock (owner.gate)
                        return ReferenceEquals(owner.current, this) &&
                            !Token.IsCancellationRequested &&
                            isContextCurrent();
                }
            }

            public void ThrowIfObsolete()
            {
                if (!IsCurrent) throw new OperationCanceledException(Token);
            }

            public IDisposable TryEnter()
            {
                lock (owner.gate)
                {
                    // Returns null rather than throwing when the session is obsolete or busy, so
                    // the caller simply skips the work.
                    if (!IsCurrent || busy) return null;
                    busy = true;
                    references++;
                    return new Lease(this);
                }
            }

            internal void Retire()
            {
                try { cancellation.Cancel(); }
                finally { Release(false); }
            }

            private void Release(bool operation)
            {
                lock (owner.gate)
                {
                    if (operation) busy = false;
                    if (--references == 0) cancellation.Dispose();
                }
            }

            private sealed class Lease : IDisposable
            {
                private Session session;

                public Lease(Session session)
                {
                    this.session = session;
                }

                public void Dispose()
                {
                    // Exchange makes repeated Dispose calls harmless: only the first one releases
                    // the reference and clears busy.
                    Session owned = Interlocked.Exchange(ref session, null);
                    owned?.Release(true);
                }
            }
        }

        private readonly object gate = new object();
        private Session current;
        private bool disposed;

        public Session Current
        {
            get { lock (gate) return current; }
        }

        public Session Begin(Func<bool> isContextCurrent)
        {
            Session retired;
            Session next;
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException(nameof(LatestOperationScope));
                retired = current;
                current = next = new Session(this, isContextCurrent);
            }
            // Retire runs after gate is released, so callbacks registered on the old token run
            // without the lock held.
            retired?.Retire();
            return next;
        }

        public void Cancel()
        {
            Session retired;
            lock (gate)
            {
                retired = current;
                current = null;
            }
            retired?.Retire();
        }

        public void Dispose()
        {
            // Marking disposed first makes later Begin calls throw; the current session is then
            // retired.
            lock (gate) disposed = true;
            Cancel();
        }
    }
}
