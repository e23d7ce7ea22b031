/*
 * The shape of one stored diagnostic line and the enums it carries. DiagnosticSanitizer builds and
 * filters these records, and DiagnosticLogStore keeps them as JSON lines with enum names as text.
 */
using System.Net.Http;
using System.Net.WebSockets;
using ZalreLia.Services.AI;

namespace ZalreLia.Infrastructure.Logging;

/// <summary>
/// Each record carries a timestamp, an app version, a kind and an area, plus whichever optional
/// detail applies: an HTTP status, a connection test result, a summary failure with its response
/// status and text length, a performance measure, or an update event with its candidate version.
/// Detail fields that do not apply stay null. Exceptions lists DiagnosticException entries, and
/// each entry holds a type name, an HResult, any HTTP, transport, gRPC or native code, and method
/// names.
/// </summary>
internal sealed class DiagnosticRecord
{
    /// <summary>
    /// Every new record starts at schema 1 unless a caller sets another value.
    /// </summary>
    public int Schema { get; set; } = 1;
    public DateTimeOffset Timestamp { get; set; }
    public string? Version { get; set; }
    public DiagnosticKind Kind { get; set; }
    public DiagnosticArea Area { get; set; }
    public string? Operation { get; set; }
    public int? HttpStatus { get; set; }
    public ConnectionTestDiagnostic? ConnectionTest { get; set; }
    public MiniSummaryFailure? SummaryFailure { get; set; }
    public string? SummaryResponseStatus { get; set; }
    public int? SummaryTextLength { get; set; }
    public PerformanceDiagnostic? Performance { get; set; }
    public UpdateDiagnosticEvent? UpdateEvent { get; set; }
    public string? CandidateVersion { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can append entries without a null check.
    /// </summary>
    public List<DiagnosticException> Exceptions { get; set; } = [];
}

internal sealed class DiagnosticException
{
    public string? Type { get; set; }
    public int HResult { get; set; }
    public int? HttpStatus { get; set; }
    /// <summary>
    /// Null when the exception carries no HTTP transport error.
    /// </summary>
    public HttpRequestError? HttpTransportError { get; set; }
    public WebSocketError? WebSocketTransportError { get; set; }
    public int? GrpcStatus { get; set; }
    public int? NativeCode { get; set; }
    /// <summary>
    /// Starts empty for the same reason as Exceptions.
    /// </summary>
    public List<string> Methods { get; set; } = [];
}

/// <summary>
/// Stored lines keep these names as text, so renaming a member changes the text that new lines
/// carry.
/// </summary>
public enum DiagnosticKind
{
    Warning,
    Error,
    Fatal,
    ErrorDialog,
    ConnectionTestFailure,
    ConnectionTestResult,
    Performance,
    UpdateStatus,
    AudioProtectionFailure,
}

public enum DiagnosticArea
{
    Application,
    UI,
    Audio,
    Authentication,
    Network,
    Storage,
    Summary,
    ConnectionTest,
}

/// <summary>画面の読み込み時間を計測する画面。</summary>
public enum PerformanceScreen
{
    History,
    Meetings,
    Notices,
    Dictionary,
    Settings,
}

/// <summary>画面の読み込みの段階。</summary>
public enum PerformanceStage
{
    FirstBatch,
    DataReady,
    PrepareList,
    S3Preparation,
    S3Download,
    ParseList,
}

/// <summary>パッケージ更新の監視で記録する出来事。</summary>
public enum UpdateDiagnosticEvent
{
    MonitorStarting,
    NotPackaged,
    Subscribed,
    SubscriptionFailed,
    PollReady,
    PollFailed,
    PendingReady,
    PendingCheckFailed,
    CandidateCheckFailed,
    CandidateRejected,
    CandidateRemoved,
    Preparing,
    Staging,
    StagingCompleted,
    StagingFailed,
    Ready,
    Hidden,
    Updating,
    UpdateDeferred,
    UpdateCompleted,
    UpdateFailed,
}
