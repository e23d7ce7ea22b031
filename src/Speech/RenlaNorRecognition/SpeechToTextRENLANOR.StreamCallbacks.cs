/*
 * Turns the speech stream's callbacks into caption output and connection recovery. onNext sorts
 * each response into interim or final text: interim text goes to the streaming display, and final
 * text goes to the panel and, once accepted, queues its audio for upload. onError and onCompleted
 * classify the failure and either stop everything through TurnOff or start a single background
 * backoff loop that rebuilds the stream. The loop is guarded by _reconnectLock and _reconnecting,
 * and SpeechStart, DalveTecRestart and TurnOff cancel it. Speech-separation settings changes are
 * staged and applied only between utterances.
 */
using System;
using Grpc.Core;
using System.Threading;
using System.ComponentModel;
using System.Diagnostics;
using Obnoza;
using System.Collections.Generic;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Network.Diagnostics;
using ZalreLia.Services.Authentication;
using ZalreLia.Speech.Results;
using ZalreLia.Speech.Text;
using ZalreLia.Extensions;
using System.Linq;
using System.Threading.Tasks;

namespace ZalreLia.Speech.RenlaNorRecognition
{
    partial class SpeechToTextRENLANOR
    {

        #region gRPC Connect
        /// <summary>
        /// Converts a Stopwatch tick difference to milliseconds, for example 25,000,000 ticks at a
        /// frequency of 10,000,000 gives 2500 ms; integer truncation drops any fraction.
        /// </summary>
        private static long ElapsedMilliseconds(long startTimestamp) =>
            (long)((Stopwatch.GetTimestamp() - startTimestamp) * 1000.0 / Stopwatch.Frequency);

        /// <summary>
        /// Raises target to value without a lock: it rereads and retries the compare-exchange
        /// whenever another thread changed target in between, and returns as soon as the stored
        /// value is already at least as large.
        /// </summary>
        private static void UpdateMax(ref long target, long value)
        {
            long snapshot;
            do
            {
                snapshot = Interlocked.Read(ref target);
                // Equal values return too, so a concurrent writer of the same maximum never causes
                // a pointless retry.
                if (value <= snapshot)
                {
                    return;
                }
            }
            while (Interlocked.CompareExchange(ref target, value, snapshot) != snapshot);
        }

        private static void LogRecognitionPerfInfo(string message)
        {
            if (!ENABLE_RECOGNITION_PERF_LOGGING)
            { return; }
        }

        private static void LogRecognitionPerfWarn(string message)
        {
            if (!ENABLE_RECOGNITION_PERF_LOGGING)
            { return; }
        }

        /// <summary>
        /// Called when the stream faults; it classifies the exception and ends in exactly one of:
        /// stop via TurnOff, start a backoff reconnect, or log only.
        /// </summary>
        public void onError(Exception ex)
        {
            try
            {
                // The mixer error text is recorded only while a mixer run exists, the object is
                // live and the microphone is on, so errors raised by an intentional shutdown are
                // not reported.
                if (!string.IsNullOrEmpty(MixerRunId) &&
                    !mIsDisposed &&
                    !isMicOff)
                {
                    MixerLastError = CommunicationErrorMessages.BuildRenlaNorMessage(ex);
                }

                // 在斷線前保存當前音頻緩衝區的副本
                lock (_audioLock)
                {
                    // The sent-audio buffer and its start offset are copied together under
                    // _audioLock so the escape copy and its offset describe the same bytes before
                    // the stream is torn down.
                    escapeBuffer = new List<byte>(sendedBuffer.ToArray());
                    escapeOffsetIndex = sendedBuffer.StartOffset;
                }

                if (ex is Grpc.Core.RpcException gRPCEx)
                {
                    Grpc.Core.StatusCode code = gRPCEx.StatusCode;
                    // Auth and permission rejections get an extra diagnostic log line here, before
                    // the normal classification below decides what to do.
                    if (code is Grpc.Core.StatusCode.Unauthenticated or Grpc.Core.StatusCode.PermissionDenied)
                    {
                        ClsLog.Error(
                            $"YYAPIsAuth[StreamRejected] attempt={grpcAuthenticationAttempt} " +
                            $"endpoint={YyApisAuthenticationDiagnostics.Endpoint(currentGrpcUrl)} " +
                            $"{grpcAuthenticationDiagnostics} " +
                            $"{YyApisAuthenticationDiagnostics.Failure(gRPCEx)}");
                    }
                    // A remote cancel is handled before everything else: it reconnects silently,
                    // so the user sees no notice for it.
                    if (code == Grpc.Core.StatusCode.Cancelled)
                    {
                        ClsLog.Warn($"YYAPIs stream was cancelled by the remote side: {gRPCEx.Status.Detail}. Reconnecting.");
                        if (!isMicOff) { StartReconnectWithBackoff(code); }
                        return;
                    }

                    ClsLog.Error($"gRPC error: {code} - {gRPCEx.Status.Detail}");
                    // A single token refresh per failure streak: the compare-exchange flips the
                    // flag from 0 to 1 and succeeds only once; onNext and SpeechStart reset it, so
                    // a second Unauthenticated in a row falls through to the stop branch below.
                    if (code == Grpc.Core.StatusCode.Unauthenticated &&
                        !isMicOff &&
                        Interlocked.CompareExchange(ref _authenticationRecoveryAttempted, 1, 0) == 0)
                    {
                        ClsLog.Warn("YYAPIs authentication failed. Clearing the access-token cache and retrying once.");
                        YyApisTokenProvider.Clear();
                        StartReconnectWithBackoff(code);
                        return;
                    }

                    // 1) 認證/權限/參數/客戶端/伺服器致命錯：不重連
                    if (IsAuthOrPerm(code) || IsClientBug(code) || IsFatalServer(code))
                    {
                        // These codes are not retried; the user is told the reason and the whole
                        // session is shut down.
                        NotifyUser(CommunicationErrorMessages.BuildRenlaNorMessage(code, gRPCEx.Status.Detail));
                        TurnOff();
                        return;
                    }

                    // 資源不足：MixerRunId 有值代表是 Mixer 混合收音的辨識連線，
                    // 通知後直接停止，不自行重連；否則通知並退避重連。
                    if (code == Grpc.Core.StatusCode.ResourceExhausted)
                    {
                        // A mixer-run connection stops on resource exhaustion, while a standalone
                        // one notifies and reconnects with the longer ResourceExhausted delay from
                        // GetReconnectDelay.
                        if (!string.IsNullOrEmpty(MixerRunId))
                        {
                            NotifyUser(CommunicationErrorMessages.BuildRenlaNorMessage(code, gRPCEx.Status.Detail));
                            TurnOff();
                        }
                        else if (!isMicOff)
                        {
                            NotifyUser(CommunicationErrorMessages.BuildRenlaNorMessage(code, gRPCEx.Status.Detail));
                            StartReconnectWithBackoff(code);
                        }
                        return;
                    }

                    // 3) 暫時性錯誤：可退避重連（UNAVAILABLE/DEADLINE_EXCEEDED/INTERNAL/ABORTED/UNKNOWN/DATA_LOSS/CANCELLED）
                    if (IsTransient(code))
                    {
                        // DEADLINE_EXCEEDED / CANCELLED 不提示，其餘提示使用者
                        if (code is not (Grpc.Core.StatusCode.DeadlineExceeded or Grpc.Core.StatusCode.Cancelled))
                        {
                            // Transient failures other than deadline and cancel are shown to the
                            // user before the reconnect starts.
                            NotifyUser(CommunicationErrorMessages.BuildRenlaNorMessage(code, gRPCEx.Status.Detail));
                        }

                        if (!isMicOff) { StartReconnectWithBackoff(code); }
                        return;
                    }

                    // 5) 其他未知：保守重連
                    if (!isMicOff) { StartReconnectWithBackoff(Grpc.Core.StatusCode.Unknown); }
                }
                else
                {
                    // 非 gRPC 的例外：記錄＋保守重連
                    ClsLog.Error(ex);
                    // Non-gRPC failures are passed with the current URL to the proxy-auth handler,
                    // if one is set, before the user notice.
                    ProxyAuthenticationFailureHandler?.Invoke(ex, currentGrpcUrl);
                    NotifyUser(CommunicationErrorMessages.BuildRenlaNorMessage(ex));
                    // 這些錯誤要重連
                    if (!isMicOff) { StartReconnectWithBackoff(Grpc.Core.StatusCode.Unknown); }
                    
                }
            }
            catch (Exception handlerEx)
            {
                // Exceptions from the handling itself are logged and swallowed so this stream
                // callback never throws back into its caller.
                ClsLog.Error(handlerEx);
            }
        }

        /// <summary>暫時性錯誤（適合退避重連）</summary>
        private static bool IsTransient(Grpc.Core.StatusCode code)
         => code is Grpc.Core.StatusCode.Unavailable or Grpc.Core.StatusCode.DeadlineExceeded or Grpc.Core.StatusCode.Internal
            or Grpc.Core.StatusCode.Aborted or Grpc.Core.StatusCode.Unknown or Grpc.Core.StatusCode.DataLoss
                or Grpc.Core.StatusCode.Cancelled;

        /// <summary>認證/權限（不可重試，請使用者處理）</summary>
        private static bool IsAuthOrPerm(Grpc.Core.StatusCode code)
               => code is Grpc.Core.StatusCode.Unauthenticated or Grpc.Core.StatusCode.PermissionDenied;

        /// <summary>客戶端請求錯誤（參數/配置）</summary>
        private static bool IsClientBug(Grpc.Core.StatusCode code)
         => code is Grpc.Core.StatusCode.InvalidArgument or Grpc.Core.StatusCode.FailedPrecondition;

        /// <summary>伺服器致命錯（不重試）</summary>
        private static bool IsFatalServer(Grpc.Core.StatusCode code)
            => code is Grpc.Core.StatusCode.Unimplemented or Grpc.Core.StatusCode.NotFound;

        /// <summary>
        /// Exponential backoff with jitter: attempt 1 gives 300 ms, attempt 4 gives 300*8=2400 ms,
        /// and attempt 5 gives 4800 ms, capped to 4000; then 0–249 ms of jitter is added.
        /// </summary>
        private static TimeSpan GetReconnectDelay(Grpc.Core.StatusCode code, int attempt)
        {
            int baseMs = code is Grpc.Core.StatusCode.ResourceExhausted
                ? PERF_SLOW_RESPONSE_GAP_MS
                : 300;
            // ResourceExhausted uses its own base and a 10000 ms cap so that an overloaded server
            // is retried less often than other failures.
            int maxMs = code is Grpc.Core.StatusCode.ResourceExhausted ? 10000 : 4000;
            // The exponent is clamped to 0..6, so attempt 0 or less acts like attempt 1, and 2^6
            // keeps the product far from int overflow before the cap applies.
            int exponent = Math.Min(6, Math.Max(0, attempt - 1));
            int delayMs = baseMs * (int)Math.Pow(2, exponent);
            int jitterMs = Random.Shared.Next(0, 250);
            return TimeSpan.FromMilliseconds((long)(Math.Min(maxMs, delayMs) + jitterMs));
        }

        /// <summary>
        /// Shows a user notice through UserNotificationHandler; blank messages are ignored, and any
        /// exception raised while notifying is swallowed.
        /// </summary>
        private void NotifyUser(string message)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(message))
                {
                    return;
                }
                // For a mixer run the message is also kept as MixerLastError, even when the dialog
                // below is skipped.
                if (!string.IsNullOrEmpty(MixerRunId))
                {
                    MixerLastError = message;
                }

                // While a notice dialog is flagged as visible, new messages are dropped rather
                // than stacked.
                lock (_notifyLock)
                {
                    // 若有對話框正在顯示，跳過這一次（避免疊窗）
                    if (_isNotifyDialogVisible) return;
                    _isNotifyDialogVisible = true;
                }

                // The handler is copied to a local so a concurrent unsubscribe cannot null it
                // between the check and the call.
                var handler = UserNotificationHandler;
                if (handler is null)
                {
                    lock (_notifyLock) { _isNotifyDialogVisible = false; } // fallback 沒有東西可顯示，要解鎖！！
                    return;
                }

                // 對話框一關就解鎖下一次
                handler(message, () =>
                {
                    // The handler receives this close callback and must invoke it when its dialog
                    // closes; that clears the flag for the next message.
                    lock (_notifyLock) { _isNotifyDialogVisible = false; }
                });
            }
            catch { /* ignore */ }
        }
        // 放在類別裡，作為狀態鎖與子旗標
        private readonly object _reconnectLock = new();
        /// <summary>
        /// Token source of the running reconnect loop; its identity tells the loop's finally block
        /// whether it still owns the _reconnecting flag.
        /// </summary>
        private CancellationTokenSource _reconnectCts;

        /// <summary>
        /// Starts at most one reconnect loop: a cheap unlocked check first, then the same check
        /// again under _reconnectLock before claiming the flag.
        /// </summary>
        private void StartReconnectWithBackoff(Grpc.Core.StatusCode code)
        {
            if (mIsDisposed || _reconnecting || isMicOff) return;
            CancellationTokenSource reconnectCts;
            lock (_reconnectLock)
            {
                if (_reconnecting) return;
                _reconnecting = true;
                // Any earlier token source still stored is cancelled before being replaced, so
                // only the new loop's token stays live.
                _reconnectCts?.Cancel();
                _reconnectCts = new CancellationTokenSource();
                reconnectCts = _reconnectCts;
            }
            // The mixer is told the input is reconnecting before the loop runs, so its state
            // reflects the outage at once.
            MixerStateChangedHandler?.Invoke(ZalreLia.Audio.Mixer.MixerInputState.Reconnecting);
            // The loop runs on the thread pool so the stream callback that triggered it returns
            // immediately.
            _ = Task.Run(() => ReconnectLoopAsync(code, reconnectCts));
        }

        /// <summary>
        /// Retries until a new stream is created, the token is cancelled, the object is disposed or
        /// the microphone is turned off; each pass waits, stops the old stream, then tries to
        /// create a new one.
        /// </summary>
        private async Task ReconnectLoopAsync(Grpc.Core.StatusCode initialCode, CancellationTokenSource reconnectCts)
        {
            var code = initialCode;
            var token = reconnectCts.Token;
            try
            {
                while (!token.IsCancellationRequested && !mIsDisposed && !isMicOff)
                {
                    // The attempt counter is shared across loops and only reset on success or
                    // TurnOff, so a new loop after a short-lived connection continues the backoff
                    // rather than restarting at 300 ms.
                    int attempt = Interlocked.Increment(ref _reconnectAttempt);
                    TimeSpan wait = GetReconnectDelay(code, attempt);
                    ClsLog.Warn($"YYAPIs reconnect scheduled. attempt={attempt}, delayMs={wait.TotalMilliseconds:F0}, reason={code}");
                    // Cancellation during the wait throws OperationCanceledException, which the
                    // outer catch treats as a normal exit.
                    await Task.Delay(wait, token).ConfigureAwait(false);
                    token.ThrowIfCancellationRequested();

                    // 1) 收尾（優雅關流與釋放）
                    await GracefulStopAsync().ConfigureAwait(false);
                    // Cancellation is rechecked after the stop so a cancel that came during
                    // shutdown does not lead to a new stream.
                    token.ThrowIfCancellationRequested();

                    // 2) 退場或麥克風關閉：不要重建
                    if (mIsDisposed || isMicOff || RecognitionSessionAllowedHandler?.Invoke() == false) return;

                    // 3) 嘗試重建
                    try
                    {
                        // A false return means no stream was made; the next pass uses the Unknown
                        // code and therefore the 300 ms base delay.
                        bool created = createConnectGrpc(false, false, default);
                        if (!created)
                        {
                            code = Grpc.Core.StatusCode.Unknown;
                            continue;
                        }
                        // If a cancel arrived while creating, the new stream is stopped again
                        // before the cancellation exception ends the loop.
                        if (token.IsCancellationRequested)
                        {
                            // Honor cancellation once before the new stream is adopted.
                            await GracefulStopAsync().ConfigureAwait(false);
                            token.ThrowIfCancellationRequested();
                        }

                        // Success resets the counter so the next failure starts again at the
                        // shortest delay.
                        Interlocked.Exchange(ref _reconnectAttempt, 0);
                        ClsLog.Info($"YYAPIs reconnect succeeded. attempt={attempt}");
                        return; // 連線已在 createConnectGrpc 內重新啟動
                    }
                    catch (Exception ex)
                    {
                        // The failure code of this attempt sets the next delay; for example
                        // ResourceExhausted switches to its longer base and cap.
                        code = (ex as RpcException)?.StatusCode ?? Grpc.Core.StatusCode.Unknown;
                        ClsLog.Error($"YYAPIs reconnect failed. attempt={attempt}, nextReason={code}");
                        ClsLog.Error(ex);
                        // 經由外層 while + 下一輪 backoff 继续重试（不顯示彈窗/不停止）
                        continue;
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                ClsLog.Info("YYAPIs reconnect cancelled.");
            }
            finally
            {
                // Only the loop whose token source is still current clears _reconnecting, so a
                // finishing older loop cannot release the flag held by a newer one.
                lock (_reconnectLock)
                {
                    if (ReferenceEquals(_reconnectCts, reconnectCts))
                    {
                        _reconnectCts = null;
                        _reconnecting = false;
                    }
                }
                // The source is disposed here in every case, which is why CancelReconnect
                // tolerates ObjectDisposedException.
                reconnectCts.Dispose();
            }
        }

        /// <summary>
        /// Cancels the running reconnect loop if there is one; the source is read under the lock
        /// but cancelled outside it, so the loop's finally can take the lock meanwhile.
        /// </summary>
        private void CancelReconnect()
        {
            var reconnectLock = _reconnectLock;
            if (reconnectLock is null) return;
            CancellationTokenSource cts;
            lock (reconnectLock) { cts = _reconnectCts; }
            try { cts?.Cancel(); }
            catch (ObjectDisposedException) { }
        }
        /// <summary>
        /// A stream that ends normally during recognition is treated like Unavailable and
        /// reconnected with the 300 ms base delay.
        /// </summary>
        public void onCompleted()
        {
            ClsLog.Warn("YYAPIs stream completed while recognition is active. Reconnecting.");
            if (!isMicOff)
            {
                StartReconnectWithBackoff(Grpc.Core.StatusCode.Unavailable);
            }
        }

        /// <summary>
        /// Handles one stream response: control events are consumed first, then the result is
        /// recorded, and non-empty text goes down the final or interim path; the timing counters in
        /// finally run on every exit, including early returns and exceptions.
        /// </summary>
        public void onNext(StreamResponse response)
        {
            long perfStartTimestamp = Stopwatch.GetTimestamp();
            string receivedResultId = string.Empty;
            // The session generation is read at entry so a final result whose session was replaced
            // during processing can be recognised and dropped.
            int responseGeneration = Volatile.Read(ref grpcSessionGeneration);
            bool receivedIsFinal = false;
            int receivedTranscriptLength = 0;
            try
            {
                // A pending dictionary edit is applied before the response is processed, so this
                // result already uses the updated dictionary, and the phrase list is resent from
                // the reloaded dictionary.
                if (editDictionary)
                {
                    editDictionary = false;
                    DictionaryInit();
                    SendPhreaseList();
                }

                if (response != null)
                {
                    LogYyApisResponse(response);
                    // Any response proves the stream is authenticated, so the one-shot token
                    // refresh in onError is allowed again.
                    Interlocked.Exchange(ref _authenticationRecoveryAttempted, 0);
                    RecognitionResponsePerformanceCounters.RecordResponseReceived(
                        ref _perfResponses,
                        ref _perfLastResponseTimestamp,
                        ref _perfMaxResponseGapMs,
                        PERF_SLOW_RESPONSE_GAP_MS,
                        Interlocked.Read(ref _perfLastAudioEnqueueTimestamp),
                        ElapsedMilliseconds,
                        GetCurrentAudioTimelineMs,
                        GetLastResultPerformanceSnapshot(),
                        LogRecognitionPerfWarn);

                    // A true return means the response was a control event that has already been
                    // handled, possibly by restarting through DalveTecRestart, so no result
                    // processing follows.
                    if (RecognitionResponseEventHandler.Handle(
                        response,
                        message => { },
                        ClsLog.Error,
                        DalveTecRestart))
                    {
                        return;
                    }

                    var resultSnapshot = RecognitionResultSnapshotFactory.From(response);
                    if (!resultSnapshot.HasResult)
                    {
                        return;
                    }
                    receivedResultId = resultSnapshot.ResultId;
                    receivedIsFinal = resultSnapshot.IsFinal;
                    receivedTranscriptLength = resultSnapshot.TranscriptLength;

                    // The last-result snapshot is updated before the empty-text check, so empty
                    // results still count in diagnostics and result-kind counters.
                    UpdateLastResultSnapshot(
                        resultSnapshot.ResultId,
                        resultSnapshot.IsFinal,
                        resultSnapshot.OffsetMs,
                        resultSnapshot.DurationMs,
                        resultSnapshot.TranscriptLength);
                    RecognitionResponsePerformanceCounters.RecordResultKind(
                        resultSnapshot,
                        ref _perfFinalResponses,
                        ref _perfInterimResponses);

                    if (resultSnapshot.Transcript == string.Empty)
                    {
                        return;
                    }

                    if (resultSnapshot.IsFinal)
                    {
                        // A final result invalidates the interim text cache so a later interim
                        // result cannot reuse text processed for this utterance.
                        interimTextCache.Invalidate();
                        var textProcessResult = ProcessRecognitionText(response, resultSnapshot);
                        // For mixer runs the generation is checked again after text processing,
                        // which may take time, so a result from a replaced session is not
                        // published.
                        if (!string.IsNullOrEmpty(MixerRunId) &&
                            responseGeneration != Volatile.Read(ref grpcSessionGeneration))
                        {
                            return;
                        }
                        HandleFinalRecognitionResult(
                            response,
                            resultSnapshot,
                            textProcessResult,
                            responseGeneration);
                    }
                    else
                    {
                        HandleInterimRecognitionResult(response, resultSnapshot);
                    }
                }
            }
            catch (RpcException re)
            {
                ClsLog.Error(re);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
            finally
            {
                RecognitionResponsePerformanceCounters.RecordResponseProcessFinished(
                    perfStartTimestamp,
                    PERF_SLOW_RESPONSE_PROCESS_MS,
                    receivedResultId,
                    receivedIsFinal,
                    receivedTranscriptLength,
                    ElapsedMilliseconds,
                    ref _perfMaxResponseProcessMs,
                    ref _perfSlowResponseProcesses,
                    LogRecognitionPerfWarn);
            }
        }

        /// <summary>
        /// Heartbeats with no error, result or config return at once; other responses go on to be
        /// inspected.
        /// </summary>
        private static void LogYyApisResponse(StreamResponse response)
        {
            if (response.EventType == DalveTecEventType.Heartbeat &&
                response.Error == null &&
                response.Result == null &&
                response.StreamingConfig == null)
            {
                return;
            }

            var result = response.Result;
            var streamingConfig = response.StreamingConfig;
            var error = response.Error;
            if (streamingConfig != null)
            {
                var customEndpoints = string.Join(",",
                    streamingConfig.CustomSpeechEndpoints.Select(endpoint => $"{endpoint.EndpointId}:{endpoint.LanguageCode}"));
                _ = customEndpoints;
                return;
            }
            _ = string.Empty;
        }

        /// <summary>
        /// Replaces CR and LF with spaces so a value stays on one log line; null becomes empty, and
        /// "a\r\nb" becomes "a  b".
        /// </summary>
        private static string FormatDiagnosticValue(string value)
            => (value ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');

        /// <summary>
        /// Rebuilds the stream from scratch: the backoff loop is cancelled first so it cannot race
        /// this restart, then stop and create run on the thread pool with a disposal check around
        /// the await.
        /// </summary>
        public void DalveTecRestart()
        {
            if (mIsDisposed) return;
            CancelReconnect();
            Task.Run(async () =>
            {
                try
                {
                    if (mIsDisposed) return;
                    await GracefulStopAsync().ConfigureAwait(false);
                    if (mIsDisposed) return;
                    createConnectGrpc(true, true, default);
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
            });
        }
        /// <summary>
        /// Publishes a final result and links its audio for upload; the user and meeting are
        /// captured first, so audio is not uploaded if either changes while the text is being sent.
        /// </summary>
        private void HandleFinalRecognitionResult(
            StreamResponse response,
            RecognitionResultSnapshot resultSnapshot,
            RecognitionTextProcessResult textProcessResult,
            int responseGeneration)
        {
            var capturedUser = AppContext.User;
            string capturedMeetingId = MeetingIdProvider?.Invoke();
            BeginFinalAudioRangeDiagnostics(response);

            // Filled by the GetAudio callback during BuildSendRequest; stays null if no audio was
            // extracted.
            byte[] pendingAudio = null;
            string pendingAudioId = null;
            string publishedResultId = null;

            var send = FinalRecognitionResultDispatcher.BuildSendRequest(
                response,
                resultSnapshot,
                textProcessResult,
                DiarizationSpeakerLabelFormatter.Format(resultSnapshot.SpeakerId, RecognitionSetting.IsDiarization, labelNumber, labelMap, Properties.Resources.Speaker),
                IsDictionaryDebugHandler?.Invoke() ?? false,
                () => SetRemarkState((int)VAD_STATUS.REMARK_FIN),
                SetRecordingTimeHandler,
                (msOffset, durationMs, id) =>
                {
                    // The published id combines the recognition id with the captured generation,
                    // and the audio is fetched under that same id so the two can be matched below.
                    publishedResultId = PublicResultId(
                        id,
                        responseGeneration);
                    return GetAudio(
                        msOffset,
                        durationMs,
                        publishedResultId,
                        (audio, audioId) =>
                        {
                            pendingAudio = audio;
                            pendingAudioId = audioId;
                        });
                },
                null);
            // Upload needs all of these: the panel accepted the text, audio exists, its id equals
            // the published id (or the raw id if none was set), and the user and meeting are
            // unchanged.
            if (SendWebSocketIsFinal(
                    send.Remark,
                    send.DurationSeconds,
                    send.Language,
                    send.ResultId,
                    send.Speaker,
                    send.DictionaryResults,
                    "grpc-final",
                    publishedResultId) &&
                pendingAudio != null &&
                string.Equals(pendingAudioId, publishedResultId ?? send.ResultId, StringComparison.Ordinal) &&
                ReferenceEquals(AppContext.User, capturedUser) &&
                string.Equals(MeetingIdProvider?.Invoke(), capturedMeetingId, StringComparison.Ordinal))
            {
                QueueAudioUpload(pendingAudio, pendingAudioId);
                // The speech-separation audio is marked linked only after the upload is queued,
                // which moves the range used by HasUnlinkedSpeechSeparationAudio.
                SpeechSeparationFinalAudioLinked(
                    resultSnapshot.OffsetMs,
                    resultSnapshot.DurationMs,
                    responseGeneration);
            }
        }

        /// <summary>
        /// Runs text processing with tag-language lookup, dictionary replacement and
        /// Simplified-to-Taiwan Chinese conversion.
        /// </summary>
        private RecognitionTextProcessResult ProcessRecognitionText(
            StreamResponse response,
            RecognitionResultSnapshot result,
            string fallbackLanguage = null)
            => RecognitionTextProcessor.Process(
                response,
                result,
                GetTagLang,
                ReplaceDictionary,
                OpenCCHelper.ToTaiwanFromSimplified);

        /// <summary>
        /// Names the detected language code; an unknown code falls back to the recording language.
        /// </summary>
        private string GetTagLang(int languageCode)
            => ZalreLia.Speech.Streaming.LanguageCodeMapper.GetLanguageName(languageCode, RecognitionSetting.Lang.GetSocketLang());

        private string ReplaceDictionary(string text, ref List<string> words, string language)
            => replaceByDictionary(text, ref words, language);

        /// <summary>
        /// Sends interim text with status 2; the processed text comes from the cache, keyed on the
        /// current generation, and is computed only when the dispatcher asks for it.
        /// </summary>
        private void HandleInterimRecognitionResult(StreamResponse response, RecognitionResultSnapshot resultSnapshot)
        {
            string fallbackLanguage = RecognitionSetting.Lang.GetSocketLang();
            InterimRecognitionResultDispatcher.Dispatch(
                resultSnapshot,
                () => interimTextCache.GetOrProcess(
                    Volatile.Read(ref grpcSessionGeneration),
                    response,
                    resultSnapshot,
                    fallbackLanguage,
                    () => ProcessRecognitionText(response, resultSnapshot, fallbackLanguage)),
                interimStreamingSendGate,
                SetRecordingTimeHandler,
                () => SetRemarkState((int)VAD_STATUS.REMARK_ON),
                SendStreamingText,
                2);
        }

        /// <summary>
        /// Sends the final text into the same display slot its interim text used, found through the
        /// result-id map; the return value is whether the panel accepted the text, not whether
        /// sending succeeded.
        /// </summary>
        private bool SendWebSocketIsFinal(string text, long duration, string lang, string resultId, string speaker = "", List<string> dictResult = null, string source = "unspecified", string publishedResultId = null)
        {
            string streamingDisplayId;
            lock (streamingDisplayIdLock)
            {
                streamingDisplayId = !string.IsNullOrWhiteSpace(resultId) &&
                    streamingDisplayIdByRecognitionResultId.TryGetValue(resultId, out var activeDisplayId)
                    ? activeDisplayId
                    : string.Empty;
            }

            bool finalTextSubmitted = false;
            if (RecognitionResultSender.SendFinal(
                text,
                duration,
                lang,
                publishedResultId ?? resultId,
                speaker,
                dictResult,
                (content, status, dictionaryHit) => SendStreamingText(
                    content,
                    status,
                    null,
                    dictionaryHit,
                    string.Empty,
                    streamingDisplayId),
                1,
                (finalText, finalDuration, finalLanguage, finalResultId, finalSpeaker, finalDictionaryResults) =>
                    finalTextSubmitted = SendFinalTextToPanel(
                        finalText,
                        finalDuration,
                        finalLanguage,
                        finalResultId,
                        finalSpeaker,
                        finalDictionaryResults,
                        streamingDisplayId),
                ClsLog.Error))
            {
                // After a successful send the mapping for this result is removed, so a repeated
                // final result for the same id gets an empty display id.
                lock (streamingDisplayIdLock)
                {
                    if (!string.IsNullOrWhiteSpace(resultId))
                    {
                        streamingDisplayIdByRecognitionResultId.Remove(resultId);
                    }

                    // Retire only its own shared display; never let a stale completion
                    // clear a newer recognition's display.
                    if (string.Equals(activeStreamingDisplayId, streamingDisplayId, StringComparison.Ordinal))
                    {
                        activeStreamingDisplayId = string.Empty;
                        activeStreamingRecognitionResultId = string.Empty;
                    }
                }
            }
            return finalTextSubmitted;
        }
        /// <summary>
        /// FinalTextAcceptedHandler takes precedence and its return is the acceptance answer; with
        /// only FinalTextHandler set this returns false, so no audio upload follows.
        /// </summary>
        private bool SendFinalTextToPanel(string text, long duration, string lang, string resultId, string speaker, List<string> dictResult, string streamingDisplayId)
        {
            if (FinalTextAcceptedHandler is not null)
            {
                return FinalTextAcceptedHandler(text, duration, lang, resultId, speaker, dictResult, streamingDisplayId);
            }

            FinalTextHandler?.Invoke(text, duration, lang, resultId, speaker, dictResult, streamingDisplayId);
            return false;
        }
        private void SendStreamingText(string text, int status, bool hasDictionaryHit = false)
            => SendStreamingText(text, status, null, hasDictionaryHit, string.Empty);

        private void SendStreamingText(string text, int status, bool hasDictionaryHit, string resultId)
            => SendStreamingText(text, status, null, hasDictionaryHit, resultId);

        private void SendStreamingText(string text, int status, string language, bool hasDictionaryHit, string resultId)
            => SendStreamingText(text, status, language, hasDictionaryHit, resultId, string.Empty);

        /// <summary>
        /// Status 2 opens or reuses a display id for the current result, and status 0 clears all
        /// display tracking; for example, interim results for "A", "A", then "B" get one id for
        /// both "A" results and a new one for "B".
        /// </summary>
        private void SendStreamingText(
            string text,
            int status,
            string language,
            bool hasDictionaryHit,
            string resultId,
            string endingStreamingDisplayId)
        {
            string streamingDisplayId = endingStreamingDisplayId;
            if (status == 2)
            {
                lock (streamingDisplayIdLock)
                {
                    // A new id is made when none is active or the result id changed, so a new
                    // utterance never overwrites the previous utterance's display.
                    if (string.IsNullOrWhiteSpace(activeStreamingDisplayId) ||
                        !string.Equals(activeStreamingRecognitionResultId, resultId, StringComparison.Ordinal))
                    {
                        // Format "N" gives 32 hex digits without hyphens.
                        activeStreamingDisplayId = Guid.NewGuid().ToString("N");
                        activeStreamingRecognitionResultId = resultId ?? string.Empty;
                    }
                    streamingDisplayId = activeStreamingDisplayId;
                    if (!string.IsNullOrWhiteSpace(resultId))
                    {
                        // The mapping lets the later final result for this id find and close the
                        // same display slot.
                        streamingDisplayIdByRecognitionResultId[resultId] = streamingDisplayId;
                    }
                }
            }
            else if (status == 0)
            {
                lock (streamingDisplayIdLock)
                {
                    activeStreamingDisplayId = string.Empty;
                    activeStreamingRecognitionResultId = string.Empty;
                    // Status 0 resets everything; TurnOff sends it so no stale display id survives
                    // into the next session.
                    streamingDisplayIdByRecognitionResultId.Clear();
                }
            }

            RecognitionResultSender.SendStreaming(
                text,
                status,
                language,
                hasDictionaryHit,
                (content, streamingStatus, streamingLanguage, dictionaryHit) =>
                    SendStreamingTextToPanel(content, streamingStatus, streamingLanguage, dictionaryHit, streamingDisplayId),
                ex => { });
        }

        private void SendStreamingTextToPanel(string text, int status, string language, bool hasDictionaryHit, string resultId)
        {
            StreamingTextHandler?.Invoke(text, status, language, hasDictionaryHit, resultId);
        }

        /// <summary>
        /// Only sets the flag; nothing here stops the stream.
        /// </summary>
        public void RecognitionSuspend()
        {
            recognitionSuspend = true;
        }
        //停止辨識連線，驅動這個物件回收
        public void TurnOff()
        {
            CancelReconnect();
            Interlocked.Exchange(ref _reconnectAttempt, 0);
            AudioRecordStop();
            DalveTecStop();
            // The microphone-off step runs only once, so repeated TurnOff calls do not raise the
            // indicator again.
            if (!isMicOff) { MicOff_Handle(); }
            SendStreamingText("", 0);
        }

        /// <summary>
        /// Setting isMicOff blocks every reconnect path, which all check it, and the indicator is
        /// switched to the microphone-off mode.
        /// </summary>
        private void MicOff_Handle()
        {
            isMicOff = true;
            MicIndicatorHandler?.Invoke(new RecognitionMicIndicatorState(
                0.4,
                false,
                RecognitionMicIndicatorMode.MicOff,
                double.NegativeInfinity));
        }
        //開啟辨識連線
        public bool SpeechStart()
        {
            if (RecognitionSessionAllowedHandler?.Invoke() == false)
            {
                return false;
            }

            CancelReconnect();
            // A fresh start re-enables the one-shot token refresh and clears the speech-activity
            // counters.
            Interlocked.Exchange(ref _authenticationRecoveryAttempted, 0);
            isSpeechDropCount = 0;
            isSpeechActive = false;
            // DictionaryInit is tried only when no detector exists yet; its failure message, if
            // set, is preferred over the generic one.
            if (vad is null && !DictionaryInit())
            {
                NotifyUser(vadInitializationErrorMessage ??
                    CommunicationErrorMessages.BuildRenlaNorMessage(
                        new InvalidOperationException("Voice activity detector is not initialized.")));
                MicOff_Handle();
                return false;
            }
            if (!createConnectGrpc(true, true, default))
            {
                MicOff_Handle();
                return false;
            }
            if (!AudioRecordStart())
            {
                // Recording failed after the stream opened, so the stream is stopped again before
                // reporting the microphone error.
                DalveTecStop();
                MicOff_Handle();
                NotifyUser(Properties.Resources.MicrophoneErrorMessage);
                return false;
            }
            return true;
        }
        //正常停止辨識連線
        public void DalveTecStop()
        {
            int generation = Volatile.Read(ref grpcSessionGeneration);
            _ = Task.Run(async () =>
            {
                try
                {
                    await GracefulStopAsync(generation).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
            });
        }

        /// <summary>
        /// True when a voiced frame was counted and either the last written frame lags the last
        /// counted frame or the linked audio does not yet reach the written start.
        /// </summary>
        private bool HasUnlinkedSpeechSeparationAudio => lastSpeechSeparationVoiceFrame != 0 &&
            (writtenSpeechSeparationVoiceFrame != lastSpeechSeparationVoiceFrame ||
             linkedSpeechSeparationAudioEnd <= writtenSpeechSeparationVoiceStart);

        /// <summary>
        /// Subscribes to the owner's property changes and stages its current settings at once; a
        /// null owner only clears the stored owner and user.
        /// </summary>
        private void ObserveSpeechSeparationUpdates(RecordingSetting owner, UserInfo user)
        {
            lock (speechSeparationLock)
            {
                speechSeparationOwner = owner;
                speechSeparationUser = user;
                if (owner is null) return;
                owner.PropertyChanged += SpeechSeparationSettingsChanged;
                StageSpeechSeparation(owner);
            }
        }

        /// <summary>
        /// Unsubscribes and resets every frame and link counter to zero, so
        /// HasUnlinkedSpeechSeparationAudio is false until new voiced frames arrive.
        /// </summary>
        private void StopObservingSpeechSeparationUpdates()
        {
            lock (speechSeparationLock)
            {
                if (speechSeparationOwner is not null)
                {
                    speechSeparationOwner.PropertyChanged -= SpeechSeparationSettingsChanged;
                }
                speechSeparationOwner = null;
                speechSeparationUser = null;
                pendingSpeechSeparation = null;
                speechSeparationUtteranceActive = false;
                lastSpeechSeparationVoiceFrame = 0;
                writtenSpeechSeparationVoiceFrame = 0;
                writtenSpeechSeparationVoiceStart = 0;
                linkedSpeechSeparationAudioEnd = 0;
                speechSeparationExtraSilenceBytes = 0;
            }
        }

        /// <summary>
        /// Reacts only to the SpeechSeparation property and only for the current owner, so events
        /// from a replaced owner are ignored.
        /// </summary>
        private void SpeechSeparationSettingsChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName != nameof(RecordingSetting.SpeechSeparation)) return;
            lock (speechSeparationLock)
            {
                if (ReferenceEquals(sender, speechSeparationOwner))
                {
                    StageSpeechSeparation(speechSeparationOwner);
                }
            }
        }

        /// <summary>
        /// Both callers hold speechSeparationLock, which protects pendingSpeechSeparation and the
        /// counters read during queuing.
        /// </summary>
        private void StageSpeechSeparation(RecordingSetting owner)
        {
            pendingSpeechSeparation = SpeechSeparationSettings.From(owner);
            TryQueuePendingSpeechSeparation();
        }

        /// <summary>
        /// Pending settings are queued only at an utterance boundary with no unlinked audio, so one
        /// utterance never mixes two settings; unvoiced frames return 0, while voiced frames return
        /// frame numbers counting up from 1.
        /// </summary>
        private long BeginSpeechSeparationFrame(bool voiced)
        {
            lock (speechSeparationLock)
            {
                if (!speechSeparationUtteranceActive && !HasUnlinkedSpeechSeparationAudio)
                {
                    TryQueuePendingSpeechSeparation();
                }
                speechSeparationUtteranceActive = true;
                if (!voiced) return 0;
                // Voiced audio resets the extra-silence byte count, so it only tracks silence
                // after the last voiced frame.
                speechSeparationExtraSilenceBytes = 0;
                return ++lastSpeechSeparationVoiceFrame;
            }
        }
        #endregion
    }
}
