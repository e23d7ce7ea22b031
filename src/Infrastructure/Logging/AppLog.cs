/*
 * Collects the outcome of an automatic connection check for three required services (WebApi,
 * WebSocket, YyApis) and turns it into a diagnostic report. AddStage appends timed transport
 * stages to a shared timeline and records which stages each leg reached. Add then sanitizes and
 * classifies each service result and stores it as a serialized record. BuildExportText combines
 * the records, timeline and last stages into one report. All static state is guarded by one lock
 * and cleared by Reset, which also restarts the clock. CaptureSuccessfulRun hands out at most one
 * export per run, and SuccessfulConnectionTestExport writes that export to disk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using ZalreLia.Network.Diagnostics;

namespace ZalreLia.Infrastructure.Logging;

/// <summary>顯示成功的 ConnectionTest 結果報告時建立的交給使用者匯出資料。</summary>
internal sealed class SuccessfulConnectionTestExport
{
    private readonly DiagnosticLogSnapshot snapshot;
    private readonly DateTimeOffset startedLocal;

    public SuccessfulConnectionTestExport(DiagnosticLogSnapshot snapshot, DateTimeOffset startedLocal)
    {
        this.snapshot = snapshot;
        this.startedLocal = startedLocal;
    }

    /// <summary>
    /// Returns the full path of the new log file, or null on an I/O, access or security failure.
    /// The text goes to a ".tmp" file first and is then renamed, so the final name only ever
    /// appears with complete content.
    /// </summary>
    internal string? SaveToDirectory(string directory)
    {
        string? temp = null;
        try
        {
            Directory.CreateDirectory(directory);
            // The file name uses the run's local start time plus the first 8 hex characters of a
            // new GUID. This lets two exports from the same millisecond still get different names.
            var timestamp = startedLocal.ToString("yyyyMMdd_HHmmss_fff",
                CultureInfo.InvariantCulture);
            var suffix = Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture)[..8];
            var final = Path.Combine(
                directory,
                $"ConnectionTest_{timestamp}_{suffix}.log");
            var pending = final + ".tmp";
            // CreateNew throws if the temporary name already exists, and that lands in the catch
            // below as an IOException.
            using (var stream = new FileStream(
                pending,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                // temp is set only after this file has been created. A failed CreateNew therefore
                // never makes the finally block delete a file this call did not make.
                temp = pending;
                // UTF8Encoding(false) writes UTF-8 without a byte-order mark.
                using (var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false)))
                {
                    writer.Write(snapshot.Text);
                }
            }

            // Once the move succeeds, temp is cleared so the finally block leaves the finished
            // file alone.
            File.Move(temp, final);
            temp = null;
            return final;
        }
        catch (Exception exception) when (
            exception is IOException ||
            exception is UnauthorizedAccessException ||
            exception is System.Security.SecurityException)
        {
            return null;
        }
        finally
        {
            // This runs after any failure between creating and moving the file, and removes the
            // partial temporary file. Errors during that cleanup are ignored.
            if (temp is not null)
            {
                try { File.Delete(temp); }
                catch (Exception cleanup) when (
                    cleanup is IOException ||
                    cleanup is UnauthorizedAccessException ||
                    cleanup is System.Security.SecurityException) { }
            }
        }
    }
}

internal static class ConnectionTestLogStore
{
    /// <summary>
    /// Every read or write of the static fields below happens while this lock is held. Monitor
    /// locks are reentrant, so methods here can call each other while already inside it.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly List<string> Entries = new();
    private static readonly ConnectionTestService[] RequiredServices =
    {
        ConnectionTestService.WebApi,
        ConnectionTestService.WebSocket,
        ConnectionTestService.YyApis
    };
    private static readonly Dictionary<ConnectionTestService, ConnectionTestOutcome> Outcomes = new();
    private static readonly List<ConnectionTestReportEvent> Timeline = new();
    /// <summary>
    /// Holds the most recent stage reported for each service, as returned by LastObserved.
    /// </summary>
    private static readonly Dictionary<ConnectionTestService, ConnectionTestStage> Last = new();
    /// <summary>
    /// For each transport leg, holds the set of stages seen. TransportCoverage reads it, and Add
    /// uses it to work out whether a proxy was used.
    /// </summary>
    private static readonly Dictionary<ConnectionTestLeg, HashSet<ConnectionTestStage>> Measured = new();
    private static bool successfulExportCaptured;
    private static TimeProvider clock = TimeProvider.System;
    private static long startedAt = clock.GetTimestamp();
    private static DateTimeOffset startedUtc = clock.GetUtcNow();
    /// <summary>
    /// The local UTC offset is taken once, at the start of the run, and used to format every
    /// timestamp. All times in one report therefore share one offset.
    /// </summary>
    private static TimeSpan runOffset = clock.LocalTimeZone.GetUtcOffset(startedUtc);
    private static DateTimeOffset lastResultUtc = startedUtc;
    private static DateTimeOffset lastEventUtc = startedUtc;

    public static bool HasEntries { get { lock (Gate) return Entries.Count > 0 || Timeline.Count > 0; } }

    public static void Reset() => Reset(TimeProvider.System);

    /// <summary>
    /// Clears all results and timeline data, allows a new successful export, and restarts timing
    /// from the given provider. startedUtc is set before the fields derived from it.
    /// </summary>
    internal static void Reset(TimeProvider timeProvider)
    {
        lock (Gate)
        {
            Entries.Clear();
            Outcomes.Clear();
            successfulExportCaptured = false;
            Timeline.Clear();
            Last.Clear();
            Measured.Clear();
            clock = timeProvider;
            startedAt = clock.GetTimestamp();
            startedUtc = clock.GetUtcNow();
            lastEventUtc = startedUtc;
            runOffset = clock.LocalTimeZone.GetUtcOffset(startedUtc);
            lastResultUtc = startedUtc;
        }
    }

    /// <summary>
    /// Returns the formatted timeline line, or null when the service is not required, the stage is
    /// undefined, or the timeline already holds 256 events.
    /// </summary>
    internal static string? AddStage(
        ConnectionTestService service,
        ConnectionTestStage stage,
        int? httpStatus = null,
        int? duration = null,
        ConnectionTestLeg? leg = null)
    {
        lock (Gate)
        {
            if (!RequiredServices.Contains(service) || !Enum.IsDefined(stage) || Timeline.Count >= 256)
                return null;
            Last[service] = stage;
            // Only status codes from 100 to 599 are shown. For example, 407 becomes " / HTTP 407"
            // followed by the proxy note, while 0 or 1000 add nothing.
            var suffix = httpStatus is >= 100 and <= 599 ? $" / HTTP {httpStatus}" : "";
            if (httpStatus == 407)
                suffix += " (proxy authentication response confirmed)";
            // An undefined leg value is treated the same as no leg: the line gets no "[leg] "
            // prefix and no stage is recorded in Measured.
            var legName = leg.HasValue && Enum.IsDefined(leg.Value) ? ConnectionTestTimeline.LegName(leg.Value) : "";
            if (legName.Length > 0)
            {
                if (!Measured.TryGetValue(leg!.Value, out var phases))
                    Measured[leg.Value] = phases = new();
                phases.Add(stage);
            }
            // Durations outside 0 to 600000 ms are left out of the text, and Append drops them
            // from the event for the same reason.
            var phaseDuration = duration is >= 0 and <= 600_000 ? $" / phase {duration} ms" : "";
            return Append(service, (legName.Length == 0 ? "" : "[" + legName + "] ") +
                ConnectionTestTimeline.Describe(stage) + suffix + phaseDuration,
                clock.GetElapsedTime(startedAt), stage, httpStatus, duration, leg);
        }
    }

    /// <summary>
    /// Callers must already hold Gate. The formatted line is returned even when the timeline is
    /// full and the event is not stored.
    /// </summary>
    private static string Append(
        ConnectionTestService service,
        string detail,
        TimeSpan elapsed,
        ConnectionTestStage? stage = null,
        int? status = null,
        int? duration = null,
        ConnectionTestLeg? leg = null,
        ConnectionTestOutcome? outcome = null,
        ConnectionTestFailure failure = ConnectionTestFailure.Unknown)
    {
        // The event's wall-clock time is the start time plus the monotonic elapsed time, not a
        // fresh clock reading.
        lastEventUtc = startedUtc + elapsed;
        var time = lastEventUtc.ToOffset(runOffset)
            .ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
        // Elapsed time is cut down to whole milliseconds and padded to at least three digits. For
        // example, 5 ms becomes "005" and 1234 ms stays "1234".
        var ms = ((long)elapsed.TotalMilliseconds).ToString("000", CultureInfo.InvariantCulture);
        var text = $"{time} | +{ms} ms | {ConnectionTestTimeline.Name(service)} | {detail}";
        if (Timeline.Count < 256)
            Timeline.Add(new(service, time, elapsed, stage,
                status is >= 100 and <= 599 ? status : null,
                duration is >= 0 and <= 600_000 ? duration : null,
                leg.HasValue && Enum.IsDefined(leg.Value) ? leg : null,
                outcome, failure, text));
        return text;
    }

    internal static string? LastObserved(ConnectionTestService service)
    {
        lock (Gate) return Last.TryGetValue(service, out var stage) ? ConnectionTestTimeline.Describe(stage) : null;
    }

    internal static string TimelineText(bool includeCoverage = false)
    {
        lock (Gate)
        {
            var lines = string.Join(Environment.NewLine, Timeline.Select(item => item.OriginalText));
            return includeCoverage ? lines + Environment.NewLine + TransportCoverage() : lines;
        }
    }

    /// <summary>
    /// Callers must already hold Gate. For each DNS, TCP and TLS phase, the helper reports the
    /// strongest evidence found: a recorded failure wins over an end stage, and an end stage wins
    /// over a start stage.
    /// </summary>
    private static string TransportCoverage()
    {
        var lines = new List<string> { "Transport coverage (unobserved is not a failure; pooling/caching/missing correlation are possible)" };
        foreach (var leg in Enum.GetValues<ConnectionTestLeg>())
        {
            Measured.TryGetValue(leg, out var phases);
            string Seen(ConnectionTestStage start, ConnectionTestStage end, ConnectionTestStage failure) =>
                phases?.Contains(failure) == true ? "failure observed" :
                phases?.Contains(end) == true ? "phase end observed" :
                phases?.Contains(start) == true ? "start observed; no correlated end" : "unobserved";
            lines.Add($"{ConnectionTestTimeline.LegName(leg)}: DNS {Seen(ConnectionTestStage.ManagedDnsStarted, ConnectionTestStage.ManagedDnsEnded, ConnectionTestStage.ManagedDnsFailed)}; TCP {Seen(ConnectionTestStage.ManagedTcpStarted, ConnectionTestStage.ManagedTcpEnded, ConnectionTestStage.ManagedTcpFailed)}; TLS {Seen(ConnectionTestStage.ManagedTlsStarted, ConnectionTestStage.ManagedTlsEnded, ConnectionTestStage.ManagedTlsFailed)}");
        }
        lines.Add("HTTP 407 and typed proxy errors are reported separately.");
        return string.Join(Environment.NewLine, lines);
    }

    public static void AddTrace(string message)
    {
        // Setup/correlation traces are not transport observations and are excluded
        // from the ConnectionTest timeline.
    }

    /// <summary>
    /// NoInlining keeps this method as its own stack frame, so StackFrame(1) below reliably gives
    /// the caller's method.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static void Add(ConnectionTestLogEntry entry)
    {
        // Azure Speech is deliberately outside the automatic three-item connection test.
        if (entry is null || entry.Diagnostic?.Service == ConnectionTestService.AzureSpeech ||
            entry.ServiceName == "Azure Speech")
        {
            return;
        }

        try
        {
            // This first kind is only a starting value for Create. It is replaced below once the
            // outcome has been worked out.
            var kind = entry.Success || entry.Diagnostic?.Outcome == ConnectionTestOutcome.Skipped
                ? DiagnosticKind.ConnectionTestResult
                : DiagnosticKind.ConnectionTestFailure;
            var record = DiagnosticSanitizer.Create(
                kind,
                new StackFrame(1).GetMethod(),
                entry.Exception,
                DiagnosticArea.ConnectionTest,
                new DateTimeOffset(entry.Timestamp));
            // An out-of-range status on the entry is replaced by a status taken from the
            // exception.
            record.HttpStatus = entry.HttpStatus is >= 100 and <= 599
                ? entry.HttpStatus
                : ConnectionTestDiagnostic.GetHttpStatus(entry.Exception);
            var diagnostic = ConnectionTestDiagnostic.Sanitize(entry.Diagnostic) ?? new ConnectionTestDiagnostic();
            diagnostic.Service = ConnectionTestDiagnostic.GetService(entry.ServiceName);
            // A gRPC-specific failure takes priority. If there is none, a success counts as
            // Unknown and a failure is classified from the detail, exception, status and WebSocket
            // close status.
            diagnostic.Failure = diagnostic.Grpc?.OverrideFailure(entry.Exception) ??
                (entry.Success
                    ? ConnectionTestFailure.Unknown
                    : ConnectionTestDiagnostic.Classify(
                        entry.Detail,
                        entry.Exception,
                        record.HttpStatus,
                        diagnostic.WebSocketCloseStatus));
            diagnostic.Outcome = ConnectionTestDiagnostic.OutcomeFor(entry.Success, diagnostic.Failure);
            record.Kind = diagnostic.Outcome == ConnectionTestOutcome.Failed
                ? DiagnosticKind.ConnectionTestFailure
                : DiagnosticKind.ConnectionTestResult;
            record.ConnectionTest = diagnostic;
            lock (Gate)
            {
                // Maps each service to the leg whose recorded stages describe its request path.
                // YyApis uses the GrpcStream leg.
                var resultLeg = diagnostic.Service switch
                {
                    ConnectionTestService.WebApi => ConnectionTestLeg.WebApi,
                    ConnectionTestService.WebSocket => ConnectionTestLeg.WebSocket,
                    ConnectionTestService.YyApis => ConnectionTestLeg.GrpcStream,
                    _ => (ConnectionTestLeg?)null
                };
                if (resultLeg.HasValue && Measured.TryGetValue(resultLeg.Value, out var resultPhases))
                {
                    var directResult = resultPhases.Contains(ConnectionTestStage.RequestDirect);
                    var proxyResult = resultPhases.Contains(ConnectionTestStage.RequestViaProxy);
                    // UsesProxy is set only when exactly one of the direct or proxy request stages
                    // was seen and no Windows policy stage was recorded. For example, seeing only
                    // RequestViaProxy sets it to true, and seeing both stages leaves it unchanged.
                    if (directResult != proxyResult &&
                        !resultPhases.Contains(ConnectionTestStage.WindowsPolicyDirect) &&
                        !resultPhases.Contains(ConnectionTestStage.WindowsPolicyProxy))
                        diagnostic.UsesProxy = proxyResult;
                }
                Entries.Add(DiagnosticSanitizer.Serialize(record));
                // Only the latest outcome for each service is kept. CaptureSuccessfulRun relies on
                // this map.
                Outcomes[diagnostic.Service] = diagnostic.Outcome;
                var elapsed = clock.GetElapsedTime(startedAt);
                lastResultUtc = startedUtc + elapsed;
                if (diagnostic.Service != ConnectionTestService.Unknown)
                {
                    var lastObserved = LastObserved(diagnostic.Service);
                    // For example, a timed-out failure with a last stage recorded reads "Failed /
                    // Timeout / Last observed: ... / Exact hop not established".
                    var suffix = $"{diagnostic.Outcome}";
                    if (diagnostic.Outcome != ConnectionTestOutcome.Passed)
                        suffix += $" / {diagnostic.Failure}";
                    if (record.HttpStatus.HasValue)
                        suffix += $" / HTTP {record.HttpStatus}" +
                            (record.HttpStatus == 407 ? " (proxy authentication response confirmed)" : "");
                    if (diagnostic.Outcome != ConnectionTestOutcome.Passed && lastObserved is not null)
                        suffix += " / Last observed: " + lastObserved;
                    if (diagnostic.Grpc is not null)
                        suffix += " / " + GrpcConnectionDiagnostic.Describe(diagnostic.Grpc);
                    if (diagnostic.Failure == ConnectionTestFailure.Timeout)
                        suffix += " / Exact hop not established";
                    Append(diagnostic.Service, suffix, elapsed, outcome: diagnostic.Outcome,
                        failure: diagnostic.Failure, status: record.HttpStatus);
                }
                // Once the list passes 512 entries, the oldest one is removed, so it stays at no
                // more than 512.
                if (Entries.Count > 512) Entries.RemoveAt(0);
            }
            // The record is written to the general diagnostic store outside the lock. Any
            // exception in this method is swallowed, so a result never throws back to its caller.
            DiagnosticLogStore.Write(record);
        }
        catch
        {
        }
    }

    public static string BuildExportText()
    {
        lock (Gate)
        {
            // Entries that fail to deserialize, or that carry no connection-test data, are left
            // out. The version comes from the first remaining result, or from a new record when
            // there are none.
            var results = Entries.Select(DiagnosticSanitizer.Deserialize)
                .Where(record => record?.ConnectionTest != null).ToArray();
            var version = results.FirstOrDefault()?.Version ??
                DiagnosticSanitizer.Create(DiagnosticKind.ConnectionTestResult).Version;
            // Passing Timeline.Count >= 256 marks the timeline as possibly cut short. The last
            // result time is passed as null when there are no results.
            return ConnectionTestReport.Build(
                RequiredServices, results!, Timeline, Last, Timeline.Count >= 256, version,
                startedUtc, results.Length == 0 ? null : lastResultUtc,
                lastEventUtc, runOffset,
                DiagnosticLogStore.Capture(entries: Entries.ToArray()).Text);
        }
    }

    /// <summary>
    /// Returns an export only once per Reset. The run must hold exactly three entries and every
    /// required service's latest outcome must be Passed; a repeated or extra result makes the count
    /// differ, so this returns null.
    /// </summary>
    internal static SuccessfulConnectionTestExport? CaptureSuccessfulRun()
    {
        lock (Gate)
        {
            if (successfulExportCaptured ||
                Entries.Count != RequiredServices.Length ||
                !RequiredServices.All(service => Outcomes.TryGetValue(service, out var outcome) &&
                    outcome == ConnectionTestOutcome.Passed))
            {
                return null;
            }

            // BuildExportText takes Gate again, which works because the lock is reentrant. The
            // export's start time is converted to the run's fixed local offset.
            var export = new SuccessfulConnectionTestExport(
                new DiagnosticLogSnapshot(BuildExportText(), true),
                startedUtc.ToOffset(runOffset));
            successfulExportCaptured = true;
            return export;
        }
    }

    public static void SaveTo(string filePath)
    {
        lock (Gate)
            DiagnosticLogStore.SaveNew(filePath, new DiagnosticLogSnapshot(BuildExportText(), HasEntries));
    }
}

/// <summary>
/// One timeline row, built by Append. Status, Duration and Leg have already been filtered to valid
/// values, and OriginalText holds the formatted line used by TimelineText.
/// </summary>
internal sealed record ConnectionTestReportEvent(
    ConnectionTestService Service, string Timestamp, TimeSpan Elapsed,
    ConnectionTestStage? Stage, int? Status, int? Duration, ConnectionTestLeg? Leg,
    ConnectionTestOutcome? Outcome, ConnectionTestFailure Failure, string OriginalText);
