/*
 * Runs three connection checks at the same time while a dialog shows each one's result: the web
 * API, the meeting WebSocket and the streaming gRPC speech service. Each check records stage,
 * proxy and timing diagnostics in ConnectionTestLogStore. StartAsync first cancels any earlier run
 * and increments a generation counter. It then opens the dialog and starts one background worker
 * per check. Each worker reports a single result through SetCheckResultOnce, where a per-check
 * completion flag under the resultGate lock keeps out late or duplicate results. The generation
 * counter, the isCanceled flag and an AsyncLocal worker generation let callbacks from an older run
 * detect that they are stale and stop. When the dialog closes or Dispose runs,
 * CancelConnectionTest logs unfinished checks as skipped, cancels the token and drops the dialog
 * reference.
 */
using Grpc.Core;
using System;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui.Controls;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Network.Diagnostics;
using ZalreLia.Network.Proxy;
using ZalreLia.Services.Authentication;
using ZalreLia.Speech.Streaming;

namespace ZalreLia.UI.Shared;

/// <summary>
/// Handles one dialog at a time. The provider delegates are read each time a check needs user,
/// version or transport settings, so every run sees current values. When a provider is missing, the
/// Get* helpers fall back to AppContext.User.
/// </summary>
internal sealed class ConnectionTestDialogCoordinator : IDisposable
{
    /// <summary>
    /// Streaming settings that GetMetaData serializes into the x-streaming-config header of the
    /// gRPC connection check.
    /// </summary>
    private const int SAMPLE_RATE = 16000;
    private const string ENCODING = "LINEAR16";
    private const bool ENABLE_WORD = true;
    private const int MODEL = 10;
    private const bool ENABLE_INTERIM_RESULTS = true;
    /// <summary>
    /// Combined into the gRPC target URL in CreateGrpcTestContext. Port is also shown for https and
    /// wss URLs that use their default port in BuildTargetPort.
    /// </summary>
    private const string EndPoint = "api-grpc-2.speech.example";
    private const string Port = "443";
    /// <summary>
    /// Passed to the WebSocket and gRPC checks, and recorded as TimeoutMilliseconds for those two
    /// services only; the web API diagnostic records null.
    /// </summary>
    private static readonly TimeSpan ConnectionTestTimeout = TimeSpan.FromSeconds(30);

    private readonly CWindowBase owner;
    private readonly ContentDialogHost dialogHost;
    private readonly Func<Models.ApiContext> apiContextProvider;
    private readonly Func<string> groupCodeProvider;
    private readonly Func<string> userCodeProvider;
    private readonly Func<SchemaVersionEnum> versionProvider;
    private readonly Func<bool> useWsHttpsProvider;
    private readonly Func<bool> isLoggedInProvider;
    private readonly Action beforeStart;

    /// <summary>
    /// The dialog of the current run. Null means no run is active, and IsConnectionTestCanceled
    /// treats null the same as canceled.
    /// </summary>
    private ZalreLia.Controls.CCheckConnection? cCheckConnection;
    private CancellationTokenSource? connectionTestCancellation;
    /// <summary>
    /// Completion flags, 0 while a check is running and 1 once its result (or a cancel entry) is
    /// recorded. They are set with Interlocked.Exchange so only the first writer proceeds, and
    /// ObserveStage stops logging stages for a check once its flag is set.
    /// </summary>
    private int webApiCheckCompleted;
    private int webSocketCheckCompleted;
    private int grpcCheckCompleted;
    /// <summary>
    /// Is 1 while the save file dialog is open. It blocks a second save request and keeps the Save
    /// button disabled.
    /// </summary>
    private int saveDialogOpen;
    /// <summary>
    /// Volatile because worker threads read it without taking resultGate.
    /// </summary>
    private volatile bool isCanceled;
    /// <summary>
    /// Incremented by each StartAsync. Workers and callbacks capture it and compare it later to
    /// find out whether a newer run has replaced theirs.
    /// </summary>
    private int generation;
    /// <summary>
    /// Set by WebSocketCheck once the URL is built, so that a failure reported later from
    /// RunConnectionTestTask still carries the real target.
    /// </summary>
    private string currentWebSocketCheckUrl = string.Empty;
    private ConnectionTestContext? webApiTestContext;
    private ConnectionTestContext? webSocketTestContext;
    private ConnectionTestContext? grpcTestContext;
    /// <summary>
    /// Serializes result recording, stage logging and cancellation. Monitor locks are reentrant, so
    /// the nested lock taken from TraceTransport's callback into ObserveStage does not deadlock.
    /// </summary>
    private readonly object resultGate = new();
    /// <summary>
    /// Set only inside each worker's Task.Run, so it flows to that worker's continuations and
    /// callbacks. The UI thread sees 0, which skips the generation comparison there.
    /// </summary>
    private readonly AsyncLocal<int> workerGeneration = new();

    public ConnectionTestDialogCoordinator(
        CWindowBase owner,
        ContentDialogHost dialogHost,
        Func<Models.ApiContext> apiContextProvider,
        Func<string> groupCodeProvider,
        Func<string> userCodeProvider,
        Func<SchemaVersionEnum> versionProvider,
        Func<bool> useWsHttpsProvider,
        Func<bool> isLoggedInProvider,
        Action? beforeStart = null)
    {
        this.owner = owner;
        this.dialogHost = dialogHost;
        this.apiContextProvider = apiContextProvider;
        this.groupCodeProvider = groupCodeProvider;
        this.userCodeProvider = userCodeProvider;
        this.versionProvider = versionProvider;
        this.useWsHttpsProvider = useWsHttpsProvider;
        this.isLoggedInProvider = isLoggedInProvider;
        this.beforeStart = beforeStart;
    }

    public async Task StartAsync()
    {
        // Without a logged-in user and a session token, no dialog is opened and nothing is logged.
        if (!IsLoggedIn() || !TokenEx.HasSessionToken())
            return;

        beforeStart?.Invoke();
        // Closes any previous dialog and records its unfinished checks as skipped. The store is
        // reset afterwards, so the new run's log starts empty.
        CancelConnectionTest(closeDialog: true);
        ConnectionTestLogStore.Reset();
        Trace("Start", "Connection test clicked.");
        // Incremented before isCanceled is cleared and the new dialog is created. Any worker still
        // alive from the old run then fails the generation check as soon as the flags read as
        // active again.
        var dialogGeneration = Interlocked.Increment(ref generation);
        isCanceled = false;
        connectionTestCancellation = new CancellationTokenSource();
        cCheckConnection = new ZalreLia.Controls.CCheckConnection(dialogHost);
        cCheckConnection.ResetUI();
        cCheckConnection.SaveRequested += SaveConnectionTestLog;
        // Clears all three contexts. Only the web API and gRPC contexts are recreated right away;
        // the WebSocket context stays null until WebSocketCheck builds its URL.
        ResetCheckFlags();
        webApiTestContext = CreateWebApiTestContext();
        grpcTestContext = CreateGrpcTestContext();
        SetCheckPending(cCheckConnection.WebAPIText, "WEB API");
        SetCheckPending(cCheckConnection.WebSocketText, "Websocket");
        SetCheckPending(cCheckConnection.RENLANORText, "YYAPIs");
        // Started but not awaited yet, so the three checks run while the dialog is open.
        Task ShowSettingAsync = cCheckConnection.ShowSettingAsync();
        Trace("Dialog", "Connection check dialog opened.");
        // Each check runs fire-and-forget on the thread pool. The source strings must match the
        // case labels in RunConnectionTestTask's catch block for failures to reach the right
        // result slot.
        RunConnectionTestTask("WEB API", () =>
        {
            CheckWebApiConnection();
            return Task.CompletedTask;
        });
        RunConnectionTestTask("WebSocket", WebSocketCheck);
        RunConnectionTestTask("YYAPIs", async () =>
        {
            await CheckConnectGrpc().ConfigureAwait(false);
        });
        try
        {
            // Completes when the user closes the dialog, whether or not the checks have finished.
            await ShowSettingAsync;
        }
        finally
        {
            // Cancels only if no newer run has started since this one. Otherwise the newer
            // StartAsync has already canceled this run, and canceling again would tear down the
            // new run. closeDialog is false because the dialog has already closed itself.
            if (dialogGeneration == generation)
                CancelConnectionTest(false);
            Trace("Dialog", "Connection check dialog closed.");
        }
    }

    public void Dispose()
    {
        // Records unfinished checks as skipped, cancels the token and closes any open dialog.
        CancelConnectionTest(closeDialog: true);
    }

    /// <summary>
    /// Wraps a check so that an unhandled exception becomes a failed result, unless the run was
    /// canceled or the exception looks like a cancellation; in those cases it is only logged.
    /// </summary>
    private void RunConnectionTestTask(string source, Func<Task> action)
    {
        // Read on the calling thread when the task is scheduled, so the worker belongs to the run
        // that started it even if it begins executing after a restart.
        var startedGeneration = generation;
        _ = Task.Run(async () =>
        {
            workerGeneration.Value = startedGeneration;
            try
            {
                if (IsConnectionTestCanceled())
                    return;
                // Logging the Started stage also enables saving the partial log through
                // ObserveStage.
                ObserveStage(ConnectionTestDiagnostic.GetService(source),
                    ConnectionTestStage.Started);
                await action().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogConnectionTestException(ex, source);
                if (IsConnectionTestCanceled() || IsConnectionTestCancelException(ex))
                    return;
                var failedResult = new ConnectionTestResult { Exception = ex };
                var detail = SafeMessage(ex);
                switch (source)
                {
                    case "WEB API":
                        // The context field may still be null here, in which case
                        // SetCheckResultOnce builds one through its factory.
                        SetWebApiResultOnce(false, detail, webApiTestContext, failedResult);
                        break;
                    case "WebSocket":
                        SetWebSocketResultOnce(false, detail, webSocketTestContext, failedResult);
                        break;
                    case "YYAPIs":
                        SetGrpcResultOnce(false, detail, grpcTestContext, failedResult);
                        break;
                }
            }
        });
    }

    /// <summary>
    /// Returns a scope from ConnectionTestTransportTrace.Begin, and callers wrap the transport work
    /// in a using block. Each reported event is logged under resultGate, and events are dropped
    /// once a newer run has started, because the run number is captured when the scope begins.
    /// </summary>
    private IDisposable TraceTransport(
        ConnectionTestService service, ConnectionTestLeg leg)
    {
        var run = generation;
        return ConnectionTestTransportTrace.Begin(leg, (stage, code, duration, observedLeg) =>
        {
            lock (resultGate)
            {
                if (run != generation)
                    return;
                ObserveStage(service, stage, code, duration, observedLeg);
            }
        });
    }

    /// <summary>
    /// Appends a stage entry to the log. Nothing is logged when the run is canceled or the
    /// service's check has already completed, so stages that arrive after the result do not land in
    /// the log. An unknown service counts as completed and is ignored.
    /// </summary>
    private void ObserveStage(
        ConnectionTestService service, ConnectionTestStage stage,
        int? status = null, int? duration = null,
        ConnectionTestLeg? leg = null)
    {
        lock (resultGate)
        {
            if (IsConnectionTestCanceled())
                return;
            var completed = service switch
            {
                ConnectionTestService.WebApi => webApiCheckCompleted,
                ConnectionTestService.WebSocket => webSocketCheckCompleted,
                ConnectionTestService.YyApis => grpcCheckCompleted,
                _ => 1
            };
            if (completed != 0)
                return;
            var entry = ConnectionTestLogStore.AddStage(
                service, stage, status, duration, leg);
            // Only a Started stage that the store actually accepted turns on partial saving.
            if (entry is not null && stage == ConnectionTestStage.Started)
                EnablePartialLogSave(cCheckConnection);
        }
    }

    /// <summary>
    /// Posted asynchronously to the dialog's thread, which checks again there that the run is still
    /// active and the dialog is still the current one. A dialog from a replaced run is therefore
    /// left alone.
    /// </summary>
    private void EnablePartialLogSave(ZalreLia.Controls.CCheckConnection? dialog)
    {
        var run = generation;
        dialog?.Dispatcher.BeginInvoke(() =>
        {
            if (!isCanceled && run == generation && ReferenceEquals(cCheckConnection, dialog))
                dialog.SetSaveEnabled(ConnectionTestLogStore.HasEntries
                    && Volatile.Read(ref saveDialogOpen) == 0);
        });
    }

    private void ResetCheckFlags()
    {
        Interlocked.Exchange(ref webApiCheckCompleted, 0);
        Interlocked.Exchange(ref webSocketCheckCompleted, 0);
        Interlocked.Exchange(ref grpcCheckCompleted, 0);
        // Cleared together with the flags so a failure in the new run never reports the previous
        // run's WebSocket URL.
        currentWebSocketCheckUrl = string.Empty;
        webApiTestContext = null;
        webSocketTestContext = null;
        grpcTestContext = null;
    }

    private void SetCheckPending(System.Windows.Controls.TextBlock target, string label)
    {
        SafeDispatchToDialog(() =>
        {
            // Runs through SafeDispatchToDialog, which skips the update if the run was canceled in
            // the meantime.
            target.Text = label + " ---> checking...";
        });
    }

    private void SetWebApiResultOnce(bool ok, string? detail = null,
        ConnectionTestContext? context = null,
        ConnectionTestResult? result = null)
    {
        SetCheckResultOnce(ref webApiCheckCompleted, ok, detail, context,
            () => webApiTestContext ?? CreateWebApiTestContext(),
            dialog => dialog.WebAPIText, "WEB API", result);
    }

    private void SetWebSocketResultOnce(bool ok, string? detail = null,
        ConnectionTestContext? context = null,
        ConnectionTestResult? result = null)
    {
        if (IsConnectionTestCanceled())
            return;
        // Prefers the context passed in, then the one stored by WebSocketCheck, and only then a
        // fresh one built from the recorded URL.
        context ??= webSocketTestContext ?? CreateWebSocketTestContext(currentWebSocketCheckUrl);
        if (!string.IsNullOrWhiteSpace(currentWebSocketCheckUrl))
            context.TargetUrl = currentWebSocketCheckUrl;
        // Proxy diagnostics are refreshed for the final URL, because the context may have been
        // created before the URL was known.
        context.ProxyDiagnostics = ProxyManager.GetDiagnostics(context.TargetUrl, false);
        SetCheckResultOnce(ref webSocketCheckCompleted, ok, detail, context,
            () => webSocketTestContext ?? CreateWebSocketTestContext(currentWebSocketCheckUrl),
            dialog => dialog.WebSocketText, "WebSocket", result);
    }

    private void SetGrpcResultOnce(bool ok, string? detail = null,
        ConnectionTestContext? context = null,
        ConnectionTestResult? result = null)
    {
        SetCheckResultOnce(ref grpcCheckCompleted, ok, detail, context,
            () => grpcTestContext ?? CreateGrpcTestContext(),
            dialog => dialog.RENLANORText, "YYAPIs", result);
    }

    /// <summary>
    /// Records a check's result exactly once and shows it in the dialog. The completion flag, the
    /// elapsed time, the log entry and the capture of a successful run all happen under resultGate.
    /// The optional auto-save, outcome classification and UI dispatch happen outside the lock.
    /// </summary>
    private void SetCheckResultOnce(
        ref int completionFlag,
        bool ok,
        string? detail,
        ConnectionTestContext? context,
        Func<ConnectionTestContext> contextFactory,
        Func<ZalreLia.Controls.CCheckConnection, System.Windows.Controls.TextBlock> targetSelector,
        string label,
        ConnectionTestResult? result)
    {
        ZalreLia.Controls.CCheckConnection? dialog;
        SuccessfulConnectionTestExport? completedRun;
        ConnectionTestDiagnostic diagnostic;
        // A status on the result is used only when it lies between 100 and 599. Otherwise the
        // status is derived from the exception; for example, a status of 0 falls through to the
        // exception.
        var httpStatus = result?.HttpStatus is >= 100 and <= 599
            ? result.HttpStatus
            : ConnectionTestDiagnostic.GetHttpStatus(result?.Exception);
        ConnectionTestOutcome outcome;
        lock (resultGate)
        {
            // The flag is exchanged inside the lock, so a concurrent cancel, a duplicate report or
            // a late worker exception all see 1 and return.
            if (IsConnectionTestCanceled() || Interlocked.Exchange(ref completionFlag, 1) != 0)
                return;
            context ??= contextFactory?.Invoke() ?? new ConnectionTestContext();
            // Elapsed time is fixed once, at completion, measured from the context's construction.
            // A context built 2.5 s earlier records 2500, and very long times are clamped to
            // int.MaxValue to avoid overflow.
            if (context.ElapsedMilliseconds == null)
            {
                var elapsed = Stopwatch.GetElapsedTime(context.StartedAt);
                context.ElapsedMilliseconds = (int)Math.Min(elapsed.TotalMilliseconds, int.MaxValue);
            }
            // Captured under the lock because CancelConnectionTest can null the field from another
            // thread.
            dialog = cCheckConnection;
            RecordConnectionTestResult(ok, detail, context, result);
            // A non-null export is written to the log directory outside the lock. A null path from
            // SaveToDirectory is then shown as a save failure.
            completedRun = ConnectionTestLogStore.CaptureSuccessfulRun();
        }
        var autoSavePath = completedRun?.SaveToDirectory(ZalreLia.Contanst.AppConfig.LogPath);
        if (!string.IsNullOrWhiteSpace(result?.TargetUrl))
            context.TargetUrl = result.TargetUrl;
        diagnostic = BuildConnectionTestDiagnostic(context, result);
        var httpStatus2 = httpStatus;
        // A gRPC diagnostic may override the failure. Otherwise a passed check gets Unknown and a
        // failed one is classified from the detail, exception, HTTP status and WebSocket close
        // status.
        diagnostic.Failure = diagnostic.Grpc?.OverrideFailure(result?.Exception)
            ?? (ok ? ConnectionTestFailure.Unknown
                   : ConnectionTestDiagnostic.Classify(detail, result?.Exception,
                       httpStatus2, result?.WebSocketCloseStatus));
        outcome = ConnectionTestDiagnostic.OutcomeFor(ok, diagnostic.Failure);
        SetCheckResult(targetSelector(dialog!), label, outcome,
            diagnostic.Failure == ConnectionTestFailure.Canceled);
        UpdateConnectionTestSaveButton();
        if (completedRun is not null)
            SafeDispatchToDialog(() =>
            {
                // The auto-save status is shown only if the same dialog is still current when the
                // UI thread runs this.
                if (ReferenceEquals(cCheckConnection, dialog))
                    dialog.SetAutomaticSaveStatus(
                        DiagnosticLogSaveContent.Text(autoSavePath is null
                            ? "DiagnosticLogSaveFailed"
                            : "DiagnosticLogSaved"),
                        autoSavePath);
            });
    }

    private void SaveConnectionTestLog()
    {
        // Only the first caller proceeds while a save is in progress; the flag is cleared in
        // finally, including on the early return for an empty log.
        if (Interlocked.Exchange(ref saveDialogOpen, 1) != 0)
        {
            Trace("Save", "Save dialog is already open.");
            return;
        }
        try
        {
            Trace("Save", "Save requested.");
            // Disabled while saving so the button cannot start another save, and re-enabled
            // through UpdateConnectionTestSaveButton in finally.
            cCheckConnection?.SetSaveEnabled(false);
            if (!ConnectionTestLogStore.HasEntries)
            {
                PopupHelper.ShowMessage("通信テストのログがありません。");
                return;
            }

            // The file name carries a timestamp down to the second.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                DefaultExt = "log",
                Filter = "Log files (*.log)|*.log|Text files (*.txt)|*.txt|All files (*.*)|*.*",
                FileName = $"ConnectionTest_{DateTime.Now:yyyyMMdd_HHmmss}.log",
                OverwritePrompt = false,
            };
            if (dialog.ShowDialog(owner) == true)
            {
                ConnectionTestLogStore.SaveTo(dialog.FileName);
                Trace("Save", "Saved diagnostic log.");
            }
            else
            {
                Trace("Save", "Canceled.");
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            PopupHelper.ShowMessage(DiagnosticLogSaveContent.Text("DiagnosticLogSaveFailed"));
        }
        finally
        {
            Interlocked.Exchange(ref saveDialogOpen, 0);
            UpdateConnectionTestSaveButton();
        }
    }

    /// <summary>
    /// The Save button does not wait for every check to finish: any logged entry makes it available
    /// unless the save dialog is open. The completion trace is written on every call made after all
    /// three flags are set, not just the first.
    /// </summary>
    private void UpdateConnectionTestSaveButton()
    {
        if (IsConnectionTestCanceled())
            return;
        var allCompleted = Volatile.Read(ref webApiCheckCompleted) != 0
            && Volatile.Read(ref webSocketCheckCompleted) != 0
            && Volatile.Read(ref grpcCheckCompleted) != 0;
        var canSave = ConnectionTestLogStore.HasEntries && Volatile.Read(ref saveDialogOpen) == 0;
        SafeDispatchToDialog(() =>
        {
            cCheckConnection?.SetSaveEnabled(canSave);
        });
        if (allCompleted)
            Trace("Complete", "All connection tests completed.");
    }

    /// <summary>
    /// Marks an unfinished check as completed, so a result arriving later is ignored, and logs it
    /// as Skipped. A check that already has a result is left alone. A gRPC entry also gets a
    /// Canceled termination so its diagnostic reads as a cancellation.
    /// </summary>
    private void RecordCanceledCheck(
        ref int completed, ConnectionTestContext? context, string service)
    {
        if (Interlocked.Exchange(ref completed, 1) != 0)
            return;
        var diagnostic = context is null
            ? new ConnectionTestDiagnostic()
            : BuildConnectionTestDiagnostic(context, null);
        diagnostic.Outcome = ConnectionTestOutcome.Skipped;
        if (service == "YYAPIs")
        {
            diagnostic.Service = ConnectionTestService.YyApis;
            diagnostic.Grpc = new GrpcConnectionDiagnostic
            {
                Termination = GrpcDiagnosticTermination.Canceled
            };
        }
        ConnectionTestLogStore.Add(new ConnectionTestLogEntry
        {
            Timestamp = DateTime.Now,
            ServiceName = service,
            Detail = "canceled",
            Diagnostic = diagnostic
        });
    }

    private void CancelConnectionTest(bool closeDialog)
    {
        lock (resultGate)
        {
            // Skipped entries are written only once, on the first cancel while a dialog exists.
            // Later calls only make sure the flag is set.
            if (!isCanceled && cCheckConnection is not null)
            {
                RecordCanceledCheck(ref webApiCheckCompleted, webApiTestContext, "WEB API");
                RecordCanceledCheck(ref webSocketCheckCompleted,
                    webSocketTestContext, "WebSocket");
                RecordCanceledCheck(ref grpcCheckCompleted, grpcTestContext, "YYAPIs");
            }
            // Setting this makes every worker's IsConnectionTestCanceled return true, which stops
            // further stage logging, results and UI updates.
            isCanceled = true;
        }
        Cleanup();
        // When the dialog has already closed itself from StartAsync's finally block, only the
        // reference is dropped.
        if (!closeDialog)
        {
            cCheckConnection = null;
            return;
        }
        var dialog = cCheckConnection;
        cCheckConnection = null;
        if (dialog == null)
            return;
        try
        {
            // The close is posted to the UI thread, so cancellation can start from any thread.
            // Close failures that look like cancellation are logged as warnings, and all others as
            // errors.
            Application.Current?.Dispatcher?.BeginInvoke(() =>
            {
                try
                {
                    dialog.CloseDialog();
                }
                catch (Exception ex)
                {
                    if (IsConnectionTestCancelException(ex))
                        ClsLog.Warn("Connection test dialog close skipped: " + SafeMessage(ex));
                    else
                        ClsLog.Error(ex);
                }
            });
        }
        catch (Exception ex)
        {
            if (IsConnectionTestCancelException(ex))
                ClsLog.Warn("Connection test dialog close skipped: " + SafeMessage(ex));
            else
                ClsLog.Error(ex);
        }
    }

    private void Cleanup()
    {
        Trace("Cleanup", "Connection test cleanup entered.");
        // The source is exchanged out of the field, so only one caller cancels and disposes it. A
        // second call finds null and does nothing.
        var cts = Interlocked.Exchange(ref connectionTestCancellation, null);
        cts?.Cancel();
        cts?.Dispose();
    }

    private static bool IsConnectionTestCancelException(Exception? ex)
    {
        if (ex == null)
            return false;

        // Cancellation or disposal types count whether they appear on the exception itself or on
        // its innermost base exception.
        var baseEx = ex.GetBaseException();
        if (ex is OperationCanceledException
            || ex is TaskCanceledException
            || ex is ObjectDisposedException
            || baseEx is OperationCanceledException
            || baseEx is TaskCanceledException
            || baseEx is ObjectDisposedException)
            return true;

        if (ex is RpcException rpcEx && rpcEx.StatusCode == StatusCode.Cancelled)
            return true;

        // Falls back to matching message text. For example, "The operation was canceled." matches
        // "canceled" even when the exception type is not a cancellation type.
        string message = SafeMessage(ex);
        return message.IndexOf("CancellationTokenSource has been disposed",
            StringComparison.OrdinalIgnoreCase) >= 0
            || message.IndexOf("gRPC call disposed", StringComparison.OrdinalIgnoreCase) >= 0
            || message.IndexOf("call canceled", StringComparison.OrdinalIgnoreCase) >= 0
            || message.IndexOf("cancelled", StringComparison.OrdinalIgnoreCase) >= 0
            || message.IndexOf("canceled", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private Grpc.Core.Metadata GetMetaData()
    {
        // Built as the real stream builds it, from the current recording settings.
        var streamingConfig = StreamingConfigBuilder.Build(AppContext.Settings.RecordingSetting,
            ENCODING, SAMPLE_RATE, ENABLE_WORD, MODEL, StreamingModel.LatestEnhanced, ENABLE_INTERIM_RESULTS).Config;

        // The bearer token is fetched on every call, so each connection check uses the token
        // current at that moment. An empty group code is sent as an empty header value.
        return StreamingConfigBuilder.BuildMetadata(streamingConfig,
            YyApisTokenProvider.GetAccessToken(), GetGroupCode() ?? string.Empty);
    }

    private void SetCheckResult(
        System.Windows.Controls.TextBlock target,
        string label, ConnectionTestOutcome outcome, bool canceled)
    {
        // Skipped is shown as Canceled when the failure was classified as a cancellation. Any
        // outcome other than Passed or Skipped is shown as NG.
        var status = outcome switch
        {
            ConnectionTestOutcome.Passed => "OK",
            ConnectionTestOutcome.Skipped when canceled => "Canceled",
            ConnectionTestOutcome.Skipped => "Skipped",
            _ => "NG"
        };
        SafeDispatchToDialog(() =>
        {
            target.Text = label + " ---> " + status;
        });
    }

    private bool IsConnectionTestCanceled()
    {
        // A worker from generation 3 still running after a restart to generation 4 reads as
        // canceled. Callers outside any worker have a worker generation of 0, and only the flag
        // and dialog checks apply to them.
        return isCanceled
            || cCheckConnection == null
            || (workerGeneration.Value != 0 && workerGeneration.Value != generation);
    }

    private void SafeDispatchToDialog(Action action)
    {
        if (action == null || IsConnectionTestCanceled())
            return;

        try
        {
            // Invoke is synchronous, so the calling worker waits until the UI thread has run the
            // action. The cancel check is repeated there because the run may have ended while the
            // call was queued.
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                if (!IsConnectionTestCanceled())
                    action();
            });
        }
        catch (Exception ex)
        {
            if (IsConnectionTestCancelException(ex))
                ClsLog.Warn("Connection test UI update skipped: " + SafeMessage(ex));
            else
                ClsLog.Error(ex);
        }
    }

    private void LogConnectionTestException(Exception ex, string source)
    {
        // Cancellation-like exceptions, and any exception raised after the run was canceled, are
        // logged as warnings rather than errors.
        if (IsConnectionTestCancelException(ex) || IsConnectionTestCanceled())
            ClsLog.Warn("Connection test " + source + " canceled: " + SafeMessage(ex));
        else
            ClsLog.Error(ex);
    }

    private void RecordConnectionTestResult(bool ok, string? detail, ConnectionTestContext? context, ConnectionTestResult? result)
    {
        // Refreshes the context's target and proxy diagnostics from the result before writing the
        // log entry, so the entry describes the endpoint that was actually reached.
        context ??= new ConnectionTestContext();
        if (!string.IsNullOrWhiteSpace(result?.TargetUrl))
            context.TargetUrl = result!.TargetUrl!;

        // Fresh diagnostics for the target win, and the ones stored on the context are used only
        // when none are returned.
        var diagnostics = ProxyManager.GetDiagnostics(context.TargetUrl, false) ?? context.ProxyDiagnostics;
        context.ProxyDiagnostics = diagnostics;

        var entry = new ConnectionTestLogEntry
        {
            Timestamp = DateTime.Now,
            ServiceName = context.ServiceName ?? "Unknown",
            Success = ok,
            Target = BuildTargetHost(context.TargetUrl),
            Port = BuildTargetPort(context.TargetUrl),
            ProxyMode = BuildProxyModeLabel(diagnostics),
            RouteInference = string.Empty,
            Summary = ok ? "接続成功" : "接続失敗",
            Detail = NormalizeDetail(detail, 500),
            Exception = result?.Exception,
            HttpStatus = result?.HttpStatus,
            Diagnostic = BuildConnectionTestDiagnostic(context, result)
        };

        ConnectionTestLogStore.Add(entry);
    }

    private string BuildDisplayDetail(bool ok, string? detail, ConnectionTestContext? context)
    {
        context ??= new ConnectionTestContext();

        var diagnostics = ProxyManager.GetDiagnostics(context.TargetUrl, false);
        if (diagnostics == null)
            diagnostics = context.ProxyDiagnostics;

        context.ProxyDiagnostics = diagnostics;

        var proxyMode = BuildProxyModeLabel(diagnostics);

        if (ok)
            return proxyMode;

        var failure = ClassifyConnectionFailure(detail, context);
        if (!string.IsNullOrWhiteSpace(failure))
            return proxyMode + " / " + failure;

        return proxyMode;
    }

    private string ClassifyConnectionFailure(string? detail, ConnectionTestContext? context)
    {
        var normalized = NormalizeDetail(detail, 300);
        if (string.IsNullOrWhiteSpace(normalized))
            return "接続失敗";

        var text = normalized.ToLowerInvariant();
        var serviceName = context?.ServiceName ?? string.Empty;

        if (text.Contains("network disconnected"))
            return "ネットワーク未接続";

        if (text.Contains("timeout")
            || text.Contains("timed out")
            || text.Contains("一定の時間を過ぎても正しく応答しなかった"))
            return "タイムアウト";

        if (text.Contains("407") || text.Contains("proxyauthenticationrequired")
            || text.Contains("proxy authentication") || text.Contains("プロキシ認証"))
            return "Proxy認証失敗";

        if (text.Contains("proxy"))
            return "Proxy接続失敗";

        if (text.Contains("token check failed")
            || text.Contains("unauthenticated")
            || text.Contains("permissiondenied")
            || text.Contains("unauthorized")
            || text.Contains("401")
            || text.Contains("403"))
            return "認証失敗";

        if (text.Contains("socket url is empty"))
            return "接続先未設定";

        if (text.Contains("name or service not known")
            || text.Contains("no such host")
            || text.Contains("hostname")
            || text.Contains("host not found"))
            return "接続先不正";

        if (text.Contains("websocket disconnected")
            || text.Contains("connectionclosed")
            || text.Contains("close status")
            || text.Contains("closed"))
            return "WebSocket切断";

        if (text.Contains("404"))
            return "接続先なし";

        if (text.Contains("502") || text.Contains("503") || text.Contains("504"))
            return "サーバー応答異常";

        if (text.Contains("500"))
            return "サーバー内部エラー";

        if (text.Contains("unavailable"))
            return serviceName == "YYAPIs" ? "gRPC接続失敗" : "接続先利用不可";

        if (text.Contains("cancelled"))
            return "通信キャンセル";

        if (text.Contains("deadlineexceeded"))
            return "タイムアウト";

        if (text.Contains("internal"))
            return "サーバー内部エラー";

        if (text.Contains("ssl")
            || text.Contains("tls")
            || text.Contains("secure channel")
            || text.Contains("authentication failed because the remote party"))
            return "TLS/SSL失敗";

        if (text.Contains("actively refused") || text.Contains("connection refused"))
            return "接続拒否";

        if (serviceName == "WebSocket")
            return "WebSocket接続失敗";

        if (serviceName == "YYAPIs")
            return "gRPC接続失敗";

        if (serviceName == "WEB API")
            return "WEB API接続失敗";

        return "接続失敗";
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. A null diagnostics value gives the
    /// unknown label, and anything that matches no check is treated as a direct connection.
    /// </summary>
    private string BuildProxyModeLabel(ProxyManager.ProxyDiagnostics? diagnostics)
    {
        if (diagnostics == null)
            return "不明";

        if (diagnostics.IsLiteDisabled)
            return "Lite版のためProxy無効";

        if (diagnostics.IsManual && !diagnostics.IsManualConfiguredButInvalid)
            return "手動Proxy: PROXY";

        if (diagnostics.IsManualConfiguredButInvalid)
            return "手動Proxy: DIRECT";

        if (diagnostics.IsOperatingSystemDefault && diagnostics.UsesProxy)
            return "OS既定Proxy: PROXY";

        if (diagnostics.IsOperatingSystemDefault)
            return "OS既定Proxy: DIRECT";

        return "直接接続";
    }

    private string BuildProxyCredentialSourceLabel(ProxyManager.ProxyDiagnostics? diagnostics)
    {
        if (diagnostics == null)
            return "不明";

        if (!diagnostics.UsesProxy)
            return "なし";

        return diagnostics.CredentialSource switch
        {
            "session" => "セッション入力",
            "manual-saved" => "保存済み手動資格情報",
            "manual-empty" => "手動Proxy(資格情報なし)",
            "windows-default" => Properties.Resources.WindowsDefaultCredentials,
            "none" => "なし",
            _ => diagnostics.CredentialSource ?? "不明"
        };
    }

    /// <summary>
    /// The same line goes to the application log and to the test log. A failure to write to the
    /// test log is caught and logged as a warning, so tracing does not throw from that part.
    /// </summary>
    private void Trace(string service, string message)
    {
        var text = "ConnectionTest[" + service + "] " + message;
        ClsLog.Info(text);
        try
        {
            ConnectionTestLogStore.AddTrace(
                "ConnectionTest[" + service + "] " + message);
        }
        catch (Exception ex)
        {
            ClsLog.Warn("Connection test trace write failed. " + SafeMessage(ex));
        }
    }

    private string? GetGroupCode()
    {
        // Falls back to the user's group code when the provider is missing or returns null.
        return groupCodeProvider?.Invoke() ?? AppContext.User?.GroupCode ?? string.Empty;
    }

    private string? GetUserCode()
    {
        return userCodeProvider?.Invoke() ?? AppContext.User?.UserCode ?? string.Empty;
    }

    private SchemaVersionEnum GetVersion()
    {
        // The delegate returns a value type, so the fallbacks apply only when no provider was
        // given. Full is used when there is neither a provider nor a user version.
        return versionProvider?.Invoke()
            ?? AppContext.User?.Version
            ?? SchemaVersionEnum.Full;
    }

    private bool GetUseWsHttps()
    {
        // As with GetVersion, the fallback applies only when no provider was given.
        return useWsHttpsProvider?.Invoke()
            ?? AppContext.User?.isUseWSHttps
            ?? false;
    }

    private bool IsLoggedIn()
    {
        // Without a provider, a non-blank user code counts as logged in.
        return isLoggedInProvider?.Invoke()
            ?? !string.IsNullOrWhiteSpace(AppContext.User?.UserCode);
    }

    private static string SafeMessage(Exception ex)
    {
        // Uses the innermost exception's message, so wrapped errors show their root cause.
        return ex?.GetBaseException()?.Message ?? ex?.Message ?? "Unknown error";
    }

    /// <summary>
    /// TargetUrl holds a descriptive label rather than a URL. It does not parse as an absolute URI,
    /// so the log shows the label as the host and "-" as the port.
    /// </summary>
    private ConnectionTestContext CreateWebApiTestContext()
    {
        return new ConnectionTestContext
        {
            ServiceName = "WEB API",
            TargetUrl = "WEB API connection check",
            ProxyDiagnostics = ProxyManager.GetDiagnostics(null, false)
        };
    }

    private ConnectionTestContext CreateGrpcTestContext()
    {
        // The gRPC address is built as the real stream builds it, with the speech origin setting.
        var targetUrl = GrpcStreamingConnectionFactory.BuildAddress(true, EndPoint, Port);
        return new ConnectionTestContext
        {
            ServiceName = "YYAPIs",
            TargetUrl = targetUrl,
            ProxyDiagnostics = ProxyManager.GetDiagnostics(targetUrl, false)
        };
    }

    private ConnectionTestContext CreateWebSocketTestContext(string? targetUrl = null)
    {
        return new ConnectionTestContext
        {
            ServiceName = "WebSocket",
            TargetUrl = string.IsNullOrWhiteSpace(targetUrl) ? "MeetingChannel socket" : targetUrl,
            ProxyDiagnostics = ProxyManager.GetDiagnostics(targetUrl, false)
        };
    }

    /// <summary>
    /// Turns a context and an optional result into a structured diagnostic. The gRPC service is
    /// always recorded as gRPC over HTTP/2. Other services take their protocol from the URL scheme,
    /// and a label that is not a URI gives Unknown.
    /// </summary>
    private ConnectionTestDiagnostic BuildConnectionTestDiagnostic(
        ConnectionTestContext context, ConnectionTestResult? result)
    {
        Uri.TryCreate(context.TargetUrl, UriKind.Absolute, out var uri);
        var diagnostics = context.ProxyDiagnostics;
        var service = ConnectionTestDiagnostic.GetService(context.ServiceName);
        var diagnostic = new ConnectionTestDiagnostic
        {
            Service = service,
            TargetHost = ConnectionTestDiagnostic.SafeHost(uri?.IdnHost),
            TargetPort = uri?.Port,
            Protocol = service == ConnectionTestService.YyApis
                ? ConnectionTestProtocol.GrpcHttp2
                : uri?.Scheme switch
                {
                    "https" => ConnectionTestProtocol.Https,
                    "http" => ConnectionTestProtocol.Http,
                    "wss" => ConnectionTestProtocol.SecureWebSocket,
                    "ws" => ConnectionTestProtocol.WebSocket,
                    _ => ConnectionTestProtocol.Unknown
                },
            ProxyMode = diagnostics is null
                ? ConnectionTestProxyMode.Unknown
                : diagnostics.IsLiteDisabled
                    ? ConnectionTestProxyMode.LiteDisabled
                    : diagnostics.IsManualConfiguredButInvalid
                        ? ConnectionTestProxyMode.ManualInvalid
                        : diagnostics.IsManual
                            ? ConnectionTestProxyMode.Manual
                            : diagnostics.IsOperatingSystemDefault
                                ? ConnectionTestProxyMode.OperatingSystem
                                : ConnectionTestProxyMode.Direct,
            HasPacConfiguration = diagnostics?.HasPacConfiguration,
            ElapsedMilliseconds = context.ElapsedMilliseconds ?? (int)Math.Min(
                Stopwatch.GetElapsedTime(context.StartedAt).TotalMilliseconds,
                int.MaxValue),
            TimeoutMilliseconds = service == ConnectionTestService.WebApi
                ? null
                : (int)ConnectionTestTimeout.TotalMilliseconds,
            Grpc = result?.Grpc,
            WebSocketCloseStatus = result?.WebSocketCloseStatus
        };
        return diagnostic;
    }

    private string BuildTargetHost(string? targetUrl)
    {
        if (string.IsNullOrWhiteSpace(targetUrl))
            return "-";

        if (!Uri.TryCreate(targetUrl, UriKind.Absolute, out var uri))
            return targetUrl;

        return $"{uri.Scheme}://{uri.Host}";
    }

    private string BuildTargetPort(string? targetUrl)
    {
        if (string.IsNullOrWhiteSpace(targetUrl) || !Uri.TryCreate(targetUrl, UriKind.Absolute, out var uri))
            return "-";

        // An explicit port is shown as given, such as "4000". Default ports show the Port constant
        // for https and wss, and "80" for http and ws.
        if (!uri.IsDefaultPort)
            return uri.Port.ToString();

        return uri.Scheme switch
        {
            "wss" => Port,
            "https" => Port,
            "ws" => "80",
            "http" => "80",
            _ => uri.Port.ToString()
        };
    }

    /// <summary>
    /// Blank input gives null. Line breaks become spaces and the text is trimmed; for example, a
    /// 600-character detail with maxLength 500 becomes its first 500 characters plus "...".
    /// </summary>
    private static string? NormalizeDetail(string? detail, int maxLength = 160)
    {
        if (string.IsNullOrWhiteSpace(detail))
            return null;

        detail = detail.Replace("\r", " ").Replace("\n", " ").Trim();
        return detail.Length <= maxLength ? detail : detail.Substring(0, maxLength) + "...";
    }

    /// <summary>
    /// Replaces the context that StartAsync created with a fresh one and captures the run's
    /// cancellation token under the lock. It returns without a result if the run is canceled or the
    /// token source is already gone.
    /// </summary>
    private async Task CheckConnectGrpc()
    {
        var context = CreateGrpcTestContext();
        CancellationToken cancellation;
        lock (resultGate)
        {
            if (IsConnectionTestCanceled() || connectionTestCancellation == null)
                return;

            cancellation = connectionTestCancellation.Token;
            grpcTestContext = context;
        }

        Trace("YYAPIs", "checkConnectGrpc entered.");

        try
        {
            ObserveStage(ConnectionTestService.YyApis, ConnectionTestStage.GrpcTokenPreparation);
            Grpc.Core.Metadata metaData;
            // Only building the metadata, including fetching the access token, is traced as the
            // authorization leg.
            using (TraceTransport(ConnectionTestService.YyApis,
                ConnectionTestLeg.GrpcAuthorization))
                metaData = GetMetaData();
            var request = new GrpcConnectionTestRequest
            {
                Observe = (stage, status) => ObserveStage(
                    ConnectionTestService.YyApis, stage, status),
                Endpoint = EndPoint,
                Port = Port,
                Metadata = metaData,
                Timeout = ConnectionTestTimeout,
                Cancellation = cancellation
            };
            // The context switches to the address the request reports, so the log and proxy
            // diagnostics match the endpoint actually dialed.
            context.TargetUrl = request.Address;
            context.ProxyDiagnostics = ProxyManager.GetDiagnostics(request.Address, false);
            using (TraceTransport(ConnectionTestService.YyApis, ConnectionTestLeg.GrpcStream))
            {
                var result = await GrpcConnectionTestService.CheckAsync(request)
                    .ConfigureAwait(false);
                // A failed result's exception is logged here because it was returned rather than
                // thrown.
                if (!result.IsSuccess && result.Exception != null)
                    LogConnectionTestException(result.Exception, "YYAPIs");
                SetGrpcResultOnce(result.IsSuccess, NormalizeDetail(result.Detail), context, result);
            }
        }
        catch (Exception ex)
        {
            LogConnectionTestException(ex, "YYAPIs");
            SetGrpcResultOnce(false, NormalizeDetail(ex.GetBaseException().Message), context,
                new ConnectionTestResult { Exception = ex });
        }
    }

    /// <summary>
    /// Runs synchronously on its worker thread. The context is published under the lock before the
    /// check starts, so a cancel during the call can log it as skipped.
    /// </summary>
    private void CheckWebApiConnection()
    {
        var context = CreateWebApiTestContext();
        lock (resultGate)
        {
            if (IsConnectionTestCanceled())
                return;
            webApiTestContext = context;
        }

        Trace("WEB API", "CheckWebApiConnection entered.");

        // Disposed when the method returns, after the result has been recorded, so the whole call
        // falls inside the web API leg.
        using var transport = TraceTransport(
            ConnectionTestService.WebApi, ConnectionTestLeg.WebApi);
        var result = WebApiConnectionTestService.Check(new WebApiConnectionTestRequest
        {
            Observe = (stage, status) => ObserveStage(
                ConnectionTestService.WebApi, stage, status),
            CurrentUser = AppContext.User,
            ApiContextProvider = apiContextProvider
        });
        SetWebApiResultOnce(result.IsSuccess, NormalizeDetail(result.Detail), context, result);
    }

    private async Task WebSocketCheck()
    {
        Trace("WebSocket", "WebSocketCheck entered.");
        // Logged before the URL is built, so endpoint preparation is recorded even when no URL
        // results.
        ObserveStage(ConnectionTestService.WebSocket,
            ConnectionTestStage.WebSocketEndpointPreparation);

        var testUrl = BuildWebSocketTestUrl();
        var context = CreateWebSocketTestContext(testUrl);
        CancellationToken cancellation;
        lock (resultGate)
        {
            if (IsConnectionTestCanceled() || connectionTestCancellation == null)
                return;
            webSocketTestContext = context;
            // Stored under the lock together with the context and token, so a concurrent cancel or
            // failure report sees a consistent set.
            currentWebSocketCheckUrl = testUrl;
            cancellation = connectionTestCancellation.Token;
        }
        // An unsupported version produces an empty URL, which is reported as a failure without any
        // connection attempt.
        if (string.IsNullOrWhiteSpace(testUrl))
        {
            SetWebSocketResultOnce(false, detail: "socket url is empty", context: context);
            return;
        }
        context.ProxyDiagnostics = ProxyManager.GetDiagnostics(testUrl, false);
        using var transport = TraceTransport(
            ConnectionTestService.WebSocket, ConnectionTestLeg.WebSocket);
        var result = await WebSocketConnectionTestService.CheckAsync(
            testUrl, ConnectionTestTimeout, cancellation,
            (stage, status) => ObserveStage(
                ConnectionTestService.WebSocket, stage, status))
            .ConfigureAwait(false);
        SetWebSocketResultOnce(result.IsSuccess, NormalizeDetail(result.Detail), context, result);
    }

    private string BuildWebSocketTestUrl()
    {
        // A missing user code is sent as "0", and the meeting id is always "0" for this test
        // connection.
        var userCode = GetUserCode();
        if (string.IsNullOrWhiteSpace(userCode))
            userCode = "0";

        // The same URL the board connects to, from the schema version and the HTTPS setting. Any
        // other version yields an empty string.
        return ZalreLia.Services.Networking.MeetingWebSocketUrlResolver.Resolve(GetVersion(), GetUseWsHttps(), "0", userCode);
    }

    /// <summary>
    /// Per-check state shared between the worker and the result methods. StartedAt is taken when
    /// the context is constructed, so elapsed times are measured from the moment each worker
    /// creates its own context, not from StartAsync.
    /// </summary>
    private sealed class ConnectionTestContext
    {
        public long StartedAt { get; } = Stopwatch.GetTimestamp();
        public int? ElapsedMilliseconds { get; set; }
        public string? ServiceName { get; set; }
        public string? TargetUrl { get; set; }
        public ProxyManager.ProxyDiagnostics? ProxyDiagnostics { get; set; }
    }
}
