/*
 * Builds diagnostic records from an exception and its calling method, and re-filters any record
 * before it is written. Create walks the exception graph breadth-first. It keeps only type names
 * from a fixed allow-list, numeric status codes and stack method names that belong to the app's
 * own assembly, then passes the result through Sanitize. Sanitize is the single gate: it drops
 * records with a schema other than 1, undefined enums or a retired connection-test service, and
 * keeps kind-specific fields only when the record's kind matches. Serialize always sanitizes
 * first, while Deserialize returns the stored record without filtering.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Grpc.Core;
using ZalreLia.Services.AI;

namespace ZalreLia.Infrastructure.Logging;

internal static class DiagnosticSanitizer
{
    /// <summary>
    /// Enums are written as their names rather than numbers, so stored lines read back correctly
    /// only with these same options, which Deserialize also uses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// The assembly whose methods count as the app's own; frames and callers from any other
    /// assembly become "omitted".
    /// </summary>
    private static readonly Assembly AppAssembly = typeof(DiagnosticSanitizer).Assembly;

    /// <summary>
    /// Built once on first use from every method and constructor declared in the app assembly, in
    /// the same "Namespace.Type.Method" form MethodName produces, so a stored name survives only if
    /// it matches a real method; overloads share one entry.
    /// </summary>
    private static readonly Lazy<HashSet<string>> Methods = new(() =>
        LoadableTypes()
            .SelectMany(type => type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Cast<MethodBase>()
                .Concat(type.GetConstructors(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
            .Select(MethodName)
            .ToHashSet(StringComparer.Ordinal));

    /// <summary>
    /// Types whose base or members come from an assembly the host lacks are left out rather than
    /// failing the whole lookup.
    /// </summary>
    private static IEnumerable<Type> LoadableTypes()
    {
        try { return AppAssembly.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { return ex.Types.OfType<Type>(); }
    }

    /// <summary>
    /// Any type name outside this set is replaced by "ExternalException", which is itself listed,
    /// so a replaced name stays unchanged when a stored record is sanitized again.
    /// </summary>
    private static readonly HashSet<string> ExceptionTypes = new(StringComparer.Ordinal)
    {
        "Exception",
        "AggregateException",
        "InvalidOperationException",
        "ArgumentException",
        "ArgumentNullException",
        "ArgumentOutOfRangeException",
        "NullReferenceException",
        "ObjectDisposedException",
        "TimeoutException",
        "OperationCanceledException",
        "TaskCanceledException",
        "IOException",
        "FileNotFoundException",
        "DirectoryNotFoundException",
        "UnauthorizedAccessException",
        "NotSupportedException",
        "FormatException",
        "OverflowException",
        "OutOfMemoryException",
        "COMException",
        "SocketException",
        "HttpRequestException",
        "RpcException",
        "WebException",
        "AuthenticationException",
        "WebSocketException",
        "ExternalException",
    };

    /// <summary>
    /// When area is omitted it is inferred from the operation name, so a caller outside the app
    /// assembly, whose operation is "omitted", falls to Application.
    /// </summary>
    internal static DiagnosticRecord Create(
        DiagnosticKind kind,
        MethodBase? caller = null,
        Exception? exception = null,
        DiagnosticArea? area = null,
        DateTimeOffset? timestamp = null)
    {
        var operation = SafeMethod(caller);
        var record = new DiagnosticRecord
        {
            Timestamp = timestamp ?? DateTimeOffset.UtcNow,
            Version = SafeVersion(ZalreLia.Contanst.AppConfig.Version),
            Kind = kind,
            Operation = operation,
            Area = area ?? Classify(operation),
        };

        if (exception is not null)
        {
            // Breadth-first walk: the outer exception is recorded before its inner ones, and the
            // cap below cuts off the deepest ones first.
            var queue = new Queue<Exception>();
            // Reference equality makes an instance reached twice, or a cycle, record once even if
            // the exception type overrides Equals.
            var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
            queue.Enqueue(exception);
            // At most 8 entries: an AggregateException with 10 inner exceptions enqueues 8 of
            // them, but only the aggregate and the first 7 are recorded.
            while (queue.Count > 0 && record.Exceptions.Count < 8)
            {
                var current = queue.Dequeue();
                if (!seen.Add(current)) continue;
                record.Exceptions.Add(new DiagnosticException
                {
                    Type = SafeExceptionType(current),
                    HResult = current.HResult,
                    HttpStatus = (int?)(current as HttpRequestException)?.StatusCode,
                    HttpTransportError = (current as HttpRequestException)?.HttpRequestError,
                    WebSocketTransportError = (current as WebSocketException)?.WebSocketErrorCode,
                    GrpcStatus = (int?)(current as RpcException)?.StatusCode,
                    NativeCode = (current as System.ComponentModel.Win32Exception)?.NativeErrorCode,
                    Methods = new StackTrace(current, false).GetFrames()
                        ?.Select(frame => SafeMethod(frame.GetMethod()))
                        .Where(method => method != "omitted")
                        .Distinct()
                        .Take(16)
                        .ToList() ?? [],
                });
                if (current is AggregateException aggregate)
                {
                    // Only the aggregate's InnerExceptions are followed, since its InnerException
                    // is the first of them and would otherwise be queued twice.
                    foreach (var inner in aggregate.InnerExceptions.Take(8)) queue.Enqueue(inner);
                }
                else if (current.InnerException is not null) queue.Enqueue(current.InnerException);
            }
        }

        // Created records pass through the same filter as stored ones, so both obey one set of
        // rules.
        return Sanitize(record)!;
    }

    /// <summary>
    /// Builds a fresh record rather than editing the input, so any field not copied here is
    /// dropped; returns null when the record must not be kept at all.
    /// </summary>
    internal static DiagnosticRecord? Sanitize(DiagnosticRecord? record)
    {
        if (record is null || record.Schema != 1
            || !Enum.IsDefined(record.Kind) || !Enum.IsDefined(record.Area)) return null;
        if (IsRetiredConnectionTest(record)) return null;
        // keepSummaryFields holds only for an Error in the Summary area whose SummaryFailure is a
        // defined value other than None; the three summary fields below are kept only then.
        var keepSummaryFields = record.Area == DiagnosticArea.Summary && record.Kind == DiagnosticKind.Error
            && record.SummaryFailure is { } summaryFailure && summaryFailure != MiniSummaryFailure.None
            && Enum.IsDefined(summaryFailure);
        // Status codes outside 100 to 599 are cleared, so 404 is kept while 42 or 600 becomes
        // null; the timestamp is converted to UTC.
        return new DiagnosticRecord
        {
            Timestamp = record.Timestamp.ToUniversalTime(),
            Version = SafeVersion(record.Version),
            Kind = record.Kind,
            Area = record.Area,
            Operation = SafeStoredMethod(record.Operation),
            HttpStatus = (record.HttpStatus is >= 100 and <= 599) ? record.HttpStatus : null,
            ConnectionTest = record.Kind is DiagnosticKind.ConnectionTestFailure or DiagnosticKind.ConnectionTestResult
                ? ConnectionTestDiagnostic.Sanitize(record.ConnectionTest) : null,
            SummaryFailure = keepSummaryFields ? record.SummaryFailure : null,
            SummaryResponseStatus = keepSummaryFields && record.SummaryResponseStatus is "completed" or "failed" or "cancelled" or "queued" or "in_progress" or "incomplete"
                ? record.SummaryResponseStatus : null,
            SummaryTextLength = keepSummaryFields && record.SummaryTextLength is >= 0 ? record.SummaryTextLength : null,
            Performance = record.Kind == DiagnosticKind.Performance ? PerformanceDiagnostic.Sanitize(record.Performance) : null,
            UpdateEvent = record.Kind == DiagnosticKind.UpdateStatus && record.UpdateEvent is { } updateEvent
                && Enum.IsDefined(updateEvent) ? record.UpdateEvent : null,
            CandidateVersion = record.Kind == DiagnosticKind.UpdateStatus && record.CandidateVersion is not null
                ? SafeVersion(record.CandidateVersion) : null,
            Exceptions = [.. (record.Exceptions ?? [])
                .Where(item => item is not null).Take(8).Select(item => new DiagnosticException
                {
                    Type = ExceptionTypes.Contains(item.Type ?? "") ? item.Type : "ExternalException",
                    HResult = item.HResult,
                    HttpStatus = item.HttpStatus is >= 100 and <= 599 ? item.HttpStatus : null,
                    HttpTransportError = item.Type == nameof(HttpRequestException) && item.HttpTransportError is { } httpTransportError
                        && Enum.IsDefined(httpTransportError) ? httpTransportError : null,
                    WebSocketTransportError = item.Type == nameof(WebSocketException) && item.WebSocketTransportError is { } transportError
                        && Enum.IsDefined(transportError) ? transportError : null,
                    GrpcStatus = item.GrpcStatus is { } grpc && Enum.IsDefined(typeof(StatusCode), grpc) ? grpc : null,
                    NativeCode = item.NativeCode,
                    Methods = [.. (item.Methods ?? []).Select(SafeStoredMethod)
                        .Where(method => method != "omitted").Distinct().Take(16)],
                })],
        };
    }

    /// <summary>
    /// Connection-test records for AzureSpeech count as retired: Sanitize rejects them whenever
    /// they pass through it.
    /// </summary>
    internal static bool IsRetiredConnectionTest(DiagnosticRecord? record)
        => record?.Kind is DiagnosticKind.ConnectionTestFailure or DiagnosticKind.ConnectionTestResult
            && record.ConnectionTest?.Service == ConnectionTestService.AzureSpeech;

    /// <summary>
    /// When Sanitize rejects the record this writes the JSON literal null.
    /// </summary>
    internal static string Serialize(DiagnosticRecord record) => JsonSerializer.Serialize(Sanitize(record), JsonOptions);
    internal static DiagnosticRecord? Deserialize(string line) => JsonSerializer.Deserialize<DiagnosticRecord>(line, JsonOptions);

    /// <summary>
    /// A name is kept only when the type comes from the core library or is one of the listed
    /// network or gRPC types and its name is allowed, so a custom TimeoutException declared in the
    /// app becomes "ExternalException".
    /// </summary>
    private static string SafeExceptionType(Exception exception)
    {
        var type = exception.GetType();
        return (type.Assembly == typeof(Exception).Assembly || type == typeof(HttpRequestException)
            || type == typeof(SocketException) || type == typeof(RpcException) || type == typeof(WebException)
            || type == typeof(AuthenticationException) || type == typeof(WebSocketException)) && ExceptionTypes.Contains(type.Name)
            ? type.Name : "ExternalException";
    }

    /// <summary>
    /// Frames from a constructed generic type map to its open definition, such as "Ns.Box`1.Get",
    /// which is the form GetTypes yields when Methods is built.
    /// </summary>
    private static string MethodName(MethodBase method)
    {
        var type = method.DeclaringType;
        if (type?.IsConstructedGenericType == true) type = type.GetGenericTypeDefinition();
        return type is null ? "omitted" : $"{type.FullName}.{method.Name}";
    }

    /// <summary>
    /// Two checks apply: the method must be declared in the app assembly, and its name must be in
    /// Methods.
    /// </summary>
    private static string SafeMethod(MethodBase? method) => method?.DeclaringType?.Assembly == AppAssembly
        ? SafeStoredMethod(MethodName(method))
        : "omitted";

    private static string SafeStoredMethod(string? method)
        => method is not null && Methods.Value.Contains(method) ? method : "omitted";
    /// <summary>
    /// Normalizes through Version, so "01.2" becomes "1.2", while null, "" or "1.2.3-beta" become
    /// "unknown".
    /// </summary>
    private static string SafeVersion(string? version) => Version.TryParse(version, out var parsed) ? parsed.ToString() : "unknown";

    /// <summary>
    /// The first match wins in this order, so "ZalreLia.Services.AI.SpeechStore.Save" is
    /// Audio, because "Speech" is tested before "Store" and "Services.AI"; "omitted" matches
    /// nothing and falls to Application.
    /// </summary>
    private static DiagnosticArea Classify(string source)
    {
        if (source.Contains("ConnectionTest", StringComparison.Ordinal)) return DiagnosticArea.ConnectionTest;
        if (source.Contains("Authentication", StringComparison.Ordinal) || source.Contains("Login", StringComparison.Ordinal)) return DiagnosticArea.Authentication;
        if (source.Contains("Network", StringComparison.Ordinal) || source.Contains("Streaming", StringComparison.Ordinal)) return DiagnosticArea.Network;
        if (source.Contains("Audio", StringComparison.Ordinal) || source.Contains("Speech", StringComparison.Ordinal)) return DiagnosticArea.Audio;
        if (source.Contains("Storage", StringComparison.Ordinal) || source.Contains("Store", StringComparison.Ordinal)) return DiagnosticArea.Storage;
        if (source.Contains("ChatGPT", StringComparison.Ordinal) || source.Contains("Services.AI", StringComparison.Ordinal)) return DiagnosticArea.Summary;
        return DiagnosticArea.Application;
    }
}
