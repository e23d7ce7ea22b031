/*
 * Measures response latency for two kinds of live session, recognition and WebSocket, and keeps a
 * rolling 30-second window of timing samples per session, all under one shared lock. A recognition
 * session records when each audio byte range is written. When a recognized result ends inside a
 * recorded range, it samples the time since that write. A WebSocket session records when a message
 * uid is sent and samples the time until a matching remark comes back. Snapshot prunes old samples
 * and reduces each kind to a median, an age and a health value. Sessions begin through the monitor
 * and leave it on Dispose, and they only measure while the monitor is enabled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Obnoza;
using Newtonsoft.Json.Linq;

namespace ZalreLia.Services.Networking;

internal sealed class ServiceResponseMonitor
{
    internal static ServiceResponseMonitor Shared { get; } = new();
    /// <summary>
    /// Writes, pending sends, result keys and samples older than this many milliseconds are
    /// dropped, and a single elapsed time above it is rejected.
    /// </summary>
    internal const double WindowMilliseconds = 30000;
    /// <summary>
    /// Guards the monitor's fields and the state of every session; session methods lock this same
    /// object, so all shared state changes under one lock.
    /// </summary>
    readonly object gate = new();
    readonly Func<double> clock;
    readonly HashSet<Session> sessions = [];
    bool enabled;

    /// <summary>
    /// The default clock converts Stopwatch ticks to milliseconds; another clock can be passed in
    /// its place.
    /// </summary>
    internal ServiceResponseMonitor(Func<double>? clock = null) => this.clock = clock ?? (() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);

    internal void SetEnabled(bool value)
    {
        lock (gate)
        {
            // Setting the same value again keeps existing samples; a real toggle clears every
            // session so no sample spans the switch.
            if (enabled == value) return;
            enabled = value;
            foreach (var session in sessions) session.ClearMeasurements();
        }
    }
    /// <summary>
    /// Drops sessions without disposing them; their later calls see IsCurrent false and do nothing.
    /// </summary>
    internal void Reset() { lock (gate) { enabled = false; sessions.Clear(); } }
    internal RecognitionSession BeginRecognition() { lock (gate) { var session = new RecognitionSession(this); sessions.Add(session); return session; } }
    internal WebSocketSession BeginWebSocket() { lock (gate) { var session = new WebSocketSession(this); sessions.Add(session); return session; } }
    internal ServiceResponseSnapshot Snapshot() { lock (gate) { var now = clock(); return new(BuildMetric(true, now), BuildMetric(false, now)); } }
    /// <summary>
    /// A median above 1500 ms for recognition or 1000 ms for WebSocket is Slow; a value exactly at
    /// the threshold is still Normal.
    /// </summary>
    internal static ResponseHealth LatencyHealth(double milliseconds, bool recognition) => milliseconds > (recognition ? 1500 : 1000) ? ResponseHealth.Slow : ResponseHealth.Normal;

    private ResponseMetricSnapshot BuildMetric(bool recognition, double now)
    {
        // While the monitor is disabled no session counts, so health is Inactive and the median is
        // null.
        var owned = enabled ? [.. sessions.Where(s => s is RecognitionSession == recognition)] : Array.Empty<Session>();
        foreach (var session in owned) session.Samples.RemoveAll(s => now - s.At > WindowMilliseconds);
        var samples = owned.SelectMany(s => s.Samples).OrderBy(s => s.At).ToArray();
        var values = samples.Select(s => s.Milliseconds).OrderBy(v => v).ToArray();
        // An even count averages the two middle values, e.g. 200, 400, 600, 800 gives (400+600)/2
        // = 500.
        double? median = values.Length == 0 ? null : values.Length % 2 == 1 ? values[values.Length / 2] : (values[values.Length / 2 - 1] + values[values.Length / 2]) / 2;
        // Seconds since the newest sample, clamped at zero if the clock reads earlier than that
        // sample.
        double? age = samples.Length == 0 ? null : Math.Max(0, now - samples[^1].At) / 1000;
        // Checked in order: no sessions is Inactive, any interrupted session overrides the rest, no
        // samples is Waiting, a newest sample older than 8 s is Idle, fewer than three samples is
        // still Waiting, and only then is the median judged.
        var health = owned.Length == 0 ? ResponseHealth.Inactive : owned.Any(s => s.Interrupted) ? ResponseHealth.Interrupted : samples.Length == 0 ? ResponseHealth.Waiting : age > 8 ? ResponseHealth.Idle : values.Length < 3 ? ResponseHealth.Waiting : LatencyHealth(median!.Value, recognition);
        // The latency list stays in time order across sessions, not in sorted order.
        return new(health, median, age, [.. samples.Select(s => s.Milliseconds)], owned.Length);
    }

    internal abstract class Session : IDisposable
    {
        protected readonly ServiceResponseMonitor Owner;
        internal readonly System.Collections.Generic.List<Sample> Samples = [];
        internal bool Interrupted;
        /// <summary>
        /// A session is live only while the monitor's set holds it; Dispose and Reset end that.
        /// </summary>
        protected bool IsCurrent => Owner.sessions.Contains(this);
        protected bool CanMeasure => IsCurrent && Owner.enabled && !Interrupted;
        protected Session(ServiceResponseMonitor owner) => Owner = owner;
        internal virtual void ClearMeasurements() => Samples.Clear();
        protected void AddSample(double at, double elapsed)
        {
            // At most 300 samples are kept per session, and the oldest is dropped first.
            if (elapsed is < 0 or > WindowMilliseconds || !double.IsFinite(elapsed)) return;
            Samples.RemoveAll(s => at - s.At > WindowMilliseconds);
            if (Samples.Count >= 300) Samples.RemoveAt(0);
            Samples.Add(new(at, elapsed));
        }
        internal void SetInterrupted(bool value)
        {
            lock (Owner.gate)
            {
                if (!IsCurrent) return;
                // Both setting and clearing the flag wipe measurements, so samples never mix
                // across an interruption.
                Interrupted = value;
                ClearMeasurements();
            }
        }
        public void Dispose() { lock (Owner.gate) { Owner.sessions.Remove(this); ClearMeasurements(); } }
    }

    internal readonly record struct Sample(double At, double Milliseconds);

    internal sealed class RecognitionSession : Session
    {
        readonly record struct AudioWrite(long Start, long End, double At);
        long byteOffset;
        readonly System.Collections.Generic.List<AudioWrite> writes = [];
        readonly Dictionary<string, double> results = new(StringComparer.Ordinal);
        internal RecognitionSession(ServiceResponseMonitor owner) : base(owner) { }
        internal override void ClearMeasurements() { base.ClearMeasurements(); writes.Clear(); results.Clear(); }
        internal void AudioWriteStarting(int byteCount)
        {
            lock (Owner.gate)
            {
                // The byte offset advances even while measuring is off, so later ranges stay
                // aligned with the cumulative stream position.
                if (!IsCurrent || byteCount <= 0) return;
                var start = byteOffset;
                byteOffset += byteCount;
                if (!CanMeasure) return;
                var now = Owner.clock();
                writes.RemoveAll(w => now - w.At > WindowMilliseconds);
                // Caps the list at 4096 writes by evicting the oldest.
                if (writes.Count >= 4096) writes.RemoveAt(0);
                writes.Add(new(start, byteOffset, now));
            }
        }
        internal void ResponseReceived(StreamResponse response)
        {
            lock (Owner.gate)
            {
                if (!CanMeasure) return;
                var result = response?.Result;
                // An error marks the session interrupted, and no further measuring happens until
                // SetInterrupted(false) is called.
                if (response?.Error is not null)
                {
                    Interrupted = true;
                    ClearMeasurements();
                    return;
                }
                // Only results with non-blank text and id, a non-negative offset and a positive
                // duration are measured, and only for SpeechRecognized or the default event type.
                if (result is null || string.IsNullOrWhiteSpace(result.Transcript) || string.IsNullOrWhiteSpace(result.ResultId) || result.Offset < 0 || result.Duration <= 0 ||
                    response!.EventType != DalveTecEventType.SpeechRecognized && response.EventType != default(DalveTecEventType)) return;
                // The result's end is scaled by 32 into the byte space of the writes; e.g. offset
                // 1000 and duration 500 give byte 48000.
                var endByte = ((long)result.Offset + result.Duration) * 32;
                // Takes the latest write whose range holds that byte. A default match has End 0,
                // which a real write never has, because byteCount is positive.
                var matched = writes.LastOrDefault(w => w.Start < endByte && endByte <= w.End);
                if (matched.End == 0) return;
                // IsFinal is part of the key, so the partial and the final version of one span
                // each give a sample, while exact repeats are ignored.
                var key = result.ResultId + ":" + result.Offset + ":" + result.Duration + ":" + result.IsFinal;
                var now = Owner.clock();
                foreach (var expired in results.Where(p => now - p.Value > WindowMilliseconds).Select(p => p.Key).ToArray()) results.Remove(expired);
                // When 4096 keys are live, new results are skipped instead of evicting older ones.
                if (results.Count >= 4096 || !results.TryAdd(key, now)) return;
                AddSample(now, now - matched.At);
            }
        }
    }

    internal sealed class WebSocketSession : Session
    {
        /// <summary>
        /// Ignore marks a uid that must give no sample: one sent twice, one that failed to send, or
        /// one already answered.
        /// </summary>
        readonly record struct PendingRemark(double At, bool Ignore);
        readonly Dictionary<string, PendingRemark> pending = new(StringComparer.Ordinal);
        internal WebSocketSession(ServiceResponseMonitor owner) : base(owner) { }
        internal override void ClearMeasurements() { base.ClearMeasurements(); pending.Clear(); }
        internal void MessageSending(string uid)
        {
            lock (Owner.gate)
            {
                if (!CanMeasure || string.IsNullOrWhiteSpace(uid) || uid.Length > 512) return;
                var now = Owner.clock();
                foreach (var expired in pending.Where(p => now - p.Value.At > WindowMilliseconds).Select(p => p.Key).ToArray()) pending.Remove(expired);
                // A uid sent twice becomes ignored, because its reply cannot be tied to a single
                // send time.
                if (pending.TryGetValue(uid, out var existing))
                    pending[uid] = existing with { Ignore = true };
                else if (pending.Count < 2048)
                    pending.Add(uid, new(now, false));
            }
        }
        internal void SendFailed(string uid)
        {
            lock (Owner.gate)
                if (uid is not null && pending.TryGetValue(uid, out var value))
                    pending[uid] = value with { Ignore = true };
        }
        internal void MessageReceived(string payload)
        {
            lock (Owner.gate)
            {
                if (!CanMeasure || pending.Count == 0 || string.IsNullOrWhiteSpace(payload)) return;
                try
                {
                    // The expected shape is message.content with type "remark", then
                    // data.message.uid as a string; any other shape yields no sample.
                    if (JObject.Parse(payload)["message"] is not JObject message ||
                        message["content"] is not JObject content ||
                        content["type"]?.Type != JTokenType.String || (string)content["type"]! != "remark" ||
                        content["data"] is not JObject data ||
                        data["message"] is not JObject remark ||
                        remark["uid"]?.Type != JTokenType.String) return;
                    var uid = (string)remark["uid"]!;
                    if (!pending.TryGetValue(uid, out var request) || request.Ignore) return;
                    // The first matching reply marks the uid answered, so duplicate replies add
                    // nothing.
                    pending[uid] = request with { Ignore = true };
                    var now = Owner.clock();
                    // Pending entries that never get a reply are dropped by the expiry pass in
                    // MessageSending.
                    AddSample(now, now - request.At);
                }
                catch (Newtonsoft.Json.JsonException) { }
                catch (InvalidOperationException) { }
                catch (ArgumentException) { }
            }
        }
    }
}

internal static class WebSocketControlMessageFilter
{
    public static bool IsControlMessage(object message)
    {
        // A message counts as control only if it is a JObject whose type is ping, welcome or
        // confirm_subscription; any other message is treated as ordinary.
        if (message is not JObject root || root["type"] is null) return false;
        var type = root["type"]?.ToString();
        return type is "ping" or "welcome" or "confirm_subscription";
    }
}
