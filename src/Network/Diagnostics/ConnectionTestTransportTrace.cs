/*
 * Maps the runtime's networking EventSource events onto connection-test stages and hands each
 * stage, with an optional status code and duration, to the callback of the scope that started it.
 * Begin pushes a scope into an AsyncLocal slot and leases one shared listener, and the proxy and
 * route helpers publish directly to the current scope. The listener claims an HTTP request start
 * only on a flow whose current scope it owns. It then attributes child starts through the related
 * activity id and pairs each stop or failure with its recorded start by activity id. Disposing a
 * scope restores the previous one, drops its spans and releases its lease, and the last lease
 * disposes the listener.
 */
using System.Diagnostics;
using System.Diagnostics.Tracing;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Network.Diagnostics;

/// Turns .NET's existing transport telemetry into stage marks without parsing or shadow counters.
internal static class ConnectionTestTransportTrace
{
    /// <summary>
    /// Scope of the calling async flow; nested Begin calls chain through the scope's previous
    /// value, so disposal can restore the outer one.
    /// </summary>
    private static readonly AsyncLocal<Scope?> Current = new();
    private static readonly object LifetimeGate = new();
    /// <summary>
    /// Shared listener and the count of undisposed scopes using it; both change only under
    /// LifetimeGate.
    /// </summary>
    private static Listener? listener;
    private static int leases;

    /// <summary>
    /// Starts tracing for the calling async flow and returns the scope to dispose when the leg is
    /// done; the callback receives stage, status code, duration in milliseconds and the leg.
    /// </summary>
    internal static IDisposable? Begin(
        ConnectionTestLeg leg,
        Action<ConnectionTestStage, int?, int?, ConnectionTestLeg> observe)
    {
        lock (LifetimeGate)
        {
            // SocketsHttpHandler emits on a background thread, so one shared listener serves every
            // scope; every ended scope releases its lease, and the listener is disposed only after
            // the final lease disappears.
            listener ??= new();
            leases++;
            var scope = new Scope(listener, Current.Value, leg, observe);
            Current.Value = scope;
            return scope;
        }
    }

    /// <summary>
    /// Returns a Stopwatch timestamp to pass to ProxyPolicyEnded, or 0 when no active scope exists,
    /// so the matching end call publishes nothing.
    /// </summary>
    internal static long ProxyPolicyStarted()
    {
        var scope = Current.Value;
        if (scope?.Active is not true)
            return 0;

        scope.Publish(ConnectionTestStage.ManagedProxyPolicyStarted, null, null);
        return Stopwatch.GetTimestamp();
    }

    internal static void ProxyPolicyEnded(long started)
    {
        if (started != 0)
            Current.Value?.Publish(ConnectionTestStage.ManagedProxyPolicyEnded, null, Elapsed(started));
    }

    internal static void RouteSelected(bool proxy, bool pathMatch = false)
    {
        var scope = Current.Value;
        if (scope?.Active is not true)
            return;

        // pathMatch (the route the Windows policy chose for the path) picks the Windows policy pair
        // of stages instead of the request route pair; for example proxy true with pathMatch false
        // gives RequestViaProxy.
        var stage = pathMatch
            ? (proxy ? ConnectionTestStage.WindowsPolicyProxy : ConnectionTestStage.WindowsPolicyDirect)
            : (proxy ? ConnectionTestStage.RequestViaProxy : ConnectionTestStage.RequestDirect);
        scope.Publish(stage, null, null);
    }

    /// <summary>
    /// Milliseconds since a Stopwatch timestamp, clamped to 0..600000; a start 2.5 seconds ago
    /// yields 2500, and a start of 0 yields null.
    /// </summary>
    private static int? Elapsed(long start) => start == 0
        ? null
        : (int)Math.Clamp(Stopwatch.GetElapsedTime(start).TotalMilliseconds, 0, 600_000);

    private sealed class Listener : EventListener
    {
        /// <summary>
        /// One open activity: the owning scope, the start stage it opened, when it began, and
        /// whether a failure event has been seen for it.
        /// </summary>
        private sealed record Span(Scope Scope, ConnectionTestStage Start, long Timestamp, bool Failed = false);

        private readonly object gate = new();
        /// <summary>
        /// Open spans keyed by activity id, guarded by gate because events arrive on runtime
        /// threads.
        /// </summary>
        private readonly Dictionary<Guid, Span> known = [];

        /// <summary>
        /// Only the HTTP source gets a non-zero keyword mask; the name resolution, sockets and
        /// security sources are enabled at Informational with no keyword filter.
        /// </summary>
        protected override void OnEventSourceCreated(EventSource source)
        {
            if (source.Name == "System.Threading.Tasks.TplEventSource")
                EnableEvents(source, EventLevel.Informational, (EventKeywords)0x80);
            if (source.Name is "System.Net.Http" or "System.Net.NameResolution"
                or "System.Net.Sockets" or "System.Net.Security")
            {
                EnableEvents(source, EventLevel.Informational,
                    source.Name == "System.Net.Http" ? (EventKeywords)0x2 : 0);
            }
        }

        /// <summary>
        /// Drops every span owned by a disposed scope; the keys are copied first because removing
        /// entries while enumerating the dictionary would throw.
        /// </summary>
        internal void Remove(Scope scope)
        {
            lock (gate)
            {
                foreach (var id in new List<Guid>(known.Keys))
                    if (ReferenceEquals(known[id].Scope, scope))
                        known.Remove(id);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            if (gate is null)
                return;

            var id = e.ActivityId;
            var parent = e.RelatedActivityId;
            // Read on the thread raising the event; it decides ownership only for HTTP request
            // starts, while every other event is attributed through the tracked spans.
            var scope = Current.Value;
            var @event = Map(e.EventSource.Name, e.EventName);
            if (@event is null || id == Guid.Empty)
                return;

            Scope? owner;
            int? metadataDuration = null;
            object? payload;
            int? status;
            lock (gate)
            {
                if (@event is ConnectionTestStage.ManagedHttpStarted)
                {
                    // A request start is claimed only for a live scope of this listener, and only
                    // while fewer than 96 spans are open and the id is new.
                    if (!ReferenceEquals(scope?.Owner, this) || scope.Active is not true ||
                        known.Count >= 96 || known.ContainsKey(id))
                        return;
                    known[id] = new(
                        scope,
                        @event.Value,
                        Stopwatch.GetTimestamp());
                    owner = scope;
                }
                else if (@event is ConnectionTestStage.ManagedRequestHeadersStarted or
                    ConnectionTestStage.ManagedResponseHeadersStarted or
                    ConnectionTestStage.ManagedDnsStarted or
                    ConnectionTestStage.ManagedTcpStarted or
                    ConnectionTestStage.ManagedTlsStarted)
                {
                    // A child start needs a related activity id that is already tracked and
                    // inherits that span's scope; an untracked parent means the event belongs to
                    // no test.
                    if (parent == Guid.Empty || !known.TryGetValue(parent, out var httpSpan) ||
                        known.Count >= 96 || known.ContainsKey(id))
                        return;
                    known[id] = new(httpSpan.Scope, @event.Value, Stopwatch.GetTimestamp());
                    owner = httpSpan.Scope;
                }
                else if (!known.TryGetValue(id, out var finishing) || !Matches(finishing.Start, @event.Value))
                {
                    return;
                }
                else
                {
                    owner = finishing.Scope;
                    if (@event is ConnectionTestStage.ManagedDnsFailed or
                        ConnectionTestStage.ManagedTcpFailed or
                        ConnectionTestStage.ManagedTlsFailed)
                    {
                        // A failure keeps the span but marks it, so the stop event that follows
                        // removes it without also publishing a successful end.
                        known[id] = finishing with { Failed = true };
                        metadataDuration = Elapsed(finishing.Timestamp);
                    }
                    else if (@event is ConnectionTestStage.ManagedHttpEnded or
                        ConnectionTestStage.ManagedRequestHeadersEnded or
                        ConnectionTestStage.ManagedResponseHeadersReceived or
                        ConnectionTestStage.ManagedDnsEnded or
                        ConnectionTestStage.ManagedTcpEnded or
                        ConnectionTestStage.ManagedTlsEnded)
                    {
                        known.Remove(id);
                        if (finishing.Failed)
                            return;
                        metadataDuration = Elapsed(finishing.Timestamp);
                    }
                }
            }

            // Never evaluate URLs in EventSource payloads; only status codes and queue times are read.
            payload = @event is ConnectionTestStage.ManagedHttpEnded or
                ConnectionTestStage.ManagedConnectionQueueEnded or
                ConnectionTestStage.ManagedResponseHeadersReceived
                ? e.Payload is { Count: > 0 } ? e.Payload[0] : null
                : null;
            // Only a first payload value that is an int from 100 to 599 counts as a status; for
            // example 200 gives 200, while 0 or an empty payload gives null.
            status = payload is int code && code is >= 100 and <= 599 ? code : null;
            // For a queue exit the payload's time in queue becomes the duration, so 12.7 becomes
            // 12 after clamping and truncation; a non-finite value leaves it null.
            if (@event is ConnectionTestStage.ManagedConnectionQueueEnded && payload is double queueMilliseconds &&
                double.IsFinite(queueMilliseconds))
                metadataDuration = (int)Math.Clamp(queueMilliseconds, 0, 600_000);
            // Published outside the lock, so a slow callback does not hold up other events waiting
            // on gate.
            owner.Publish(@event.Value, status, metadataDuration);
        }

        /// <summary>
        /// The default arm means HTTP request stops and queue exits only pair with an HTTP request
        /// start.
        /// </summary>
        private static bool Matches(ConnectionTestStage start, ConnectionTestStage stage) => stage switch
        {
            ConnectionTestStage.ManagedDnsEnded or ConnectionTestStage.ManagedDnsFailed => start is ConnectionTestStage.ManagedDnsStarted,
            ConnectionTestStage.ManagedTcpEnded or ConnectionTestStage.ManagedTcpFailed => start is ConnectionTestStage.ManagedTcpStarted,
            ConnectionTestStage.ManagedTlsEnded or ConnectionTestStage.ManagedTlsFailed => start is ConnectionTestStage.ManagedTlsStarted,
            ConnectionTestStage.ManagedResponseHeadersReceived => start is ConnectionTestStage.ManagedResponseHeadersStarted,
            ConnectionTestStage.ManagedRequestHeadersEnded => start is ConnectionTestStage.ManagedRequestHeadersStarted,
            _ => start is ConnectionTestStage.ManagedHttpStarted,
        };

        /// <summary>
        /// Events not listed here map to null and are dropped before any lookup.
        /// </summary>
        private static ConnectionTestStage? Map(string source, string name) => (source, name) switch
        {
            ("System.Net.Http", "RequestStart") => ConnectionTestStage.ManagedHttpStarted,
            ("System.Net.Http", "RequestStop") => ConnectionTestStage.ManagedHttpEnded,
            ("System.Net.Http", "RequestLeftQueue") => ConnectionTestStage.ManagedConnectionQueueEnded,
            ("System.Net.Http", "RequestHeadersStart") => ConnectionTestStage.ManagedRequestHeadersStarted,
            ("System.Net.Http", "RequestHeadersStop") => ConnectionTestStage.ManagedRequestHeadersEnded,
            ("System.Net.Http", "ResponseHeadersStart") => ConnectionTestStage.ManagedResponseHeadersStarted,
            ("System.Net.Http", "ResponseHeadersStop") => ConnectionTestStage.ManagedResponseHeadersReceived,
            ("System.Net.NameResolution", "ResolutionStart") => ConnectionTestStage.ManagedDnsStarted,
            ("System.Net.NameResolution", "ResolutionStop") => ConnectionTestStage.ManagedDnsEnded,
            ("System.Net.NameResolution", "ResolutionFailed") => ConnectionTestStage.ManagedDnsFailed,
            ("System.Net.Sockets", "ConnectStart") => ConnectionTestStage.ManagedTcpStarted,
            ("System.Net.Sockets", "ConnectStop") => ConnectionTestStage.ManagedTcpEnded,
            ("System.Net.Sockets", "ConnectFailed") => ConnectionTestStage.ManagedTcpFailed,
            ("System.Net.Security", "HandshakeStart") => ConnectionTestStage.ManagedTlsStarted,
            ("System.Net.Security", "HandshakeStop") => ConnectionTestStage.ManagedTlsEnded,
            ("System.Net.Security", "HandshakeFailed") => ConnectionTestStage.ManagedTlsFailed,
            _ => null,
        };
    }

    /// <summary>
    /// Per-flow handle that delivers stages to one callback and, once disposed, stops delivering
    /// and gives back its lease.
    /// </summary>
    private sealed class Scope(
        Listener owner,
        Scope? previous,
        ConnectionTestLeg leg,
        Action<ConnectionTestStage, int?, int?, ConnectionTestLeg> observe) : IDisposable
    {
        private int ended;

        internal Listener Owner { get; } = owner;
        /// <summary>
        /// ended moves from 0 to 1 exactly once, in Dispose.
        /// </summary>
        internal bool Active => Volatile.Read(in ended) == 0;

        internal void Publish(ConnectionTestStage phase, int? status, int? duration)
        {
            if (!Active)
                return;

            try
            {
                observe?.Invoke(phase, status, duration, leg);
            }
            catch
            {
                // Telemetry never affects transport behavior or cancellation.
            }
        }

        public void Dispose()
        {
            // The exchange makes Dispose idempotent, so a second call cannot release the lease
            // twice.
            if (Interlocked.Exchange(ref ended, 1) != 0)
                return;

            // The slot is restored only while this scope is still current, so disposing an outer
            // scope first leaves an inner one in place.
            if (ReferenceEquals(Current.Value, this))
                Current.Value = previous;
            lock (LifetimeGate)
            {
                Owner.Remove(this);
                if (--leases == 0)
                {
                    // Clearing the field before disposing means the next Begin creates a fresh
                    // listener instead of reusing the disposed one.
                    listener = null;
                    Owner.Dispose();
                }
            }
        }
    }
}
