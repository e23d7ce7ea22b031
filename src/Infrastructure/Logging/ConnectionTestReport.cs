/*
 * Turns the per-service diagnostic records and timeline events of one connection test run into a
 * single plain-text report string. Build pairs each requested service with its latest record, its
 * last observed stage and its own events as an Item. The Item's computed properties derive the
 * result, destination, routes and status codes. Build then walks the items several times in a
 * fixed order: verdict header, attention list with Advice, proxy warnings, all-tests summary,
 * per-test details and timeline, and finally the caller's evidence text. The switch helpers turn
 * results, legs, stages and gRPC status sources into Japanese labels, and no state survives
 * between calls.
 */
using System.Globalization;
using System.Text;
using Grpc.Core;
using ZalreLia.Network.Diagnostics;

namespace ZalreLia.Infrastructure.Logging;

internal static class ConnectionTestReport
{
    /// <summary>
    /// A per-service view whose properties are all computed on each access. A null Record makes
    /// Fact and Grpc null and Result Pending, so every derived value must handle a service that has
    /// no record.
    /// </summary>
    private sealed record Item(
        ConnectionTestService Service,
        DiagnosticRecord? Record,
        ConnectionTestStage? Last,
        ConnectionTestReportEvent[] Events)
    {
        internal string Name => ConnectionTestTimeline.Name(Service);
        internal ConnectionTestDiagnostic? Fact => Record?.ConnectionTest;
        internal GrpcConnectionDiagnostic? Grpc => Fact?.Grpc;

        /// <summary>
        /// A Skipped outcome whose failure is Canceled becomes Canceled, while a Failed outcome
        /// stays Ng whatever its failure. A missing record or any other outcome value yields
        /// Pending.
        /// </summary>
        internal Result Result => Fact?.Outcome switch
        {
            ConnectionTestOutcome.Passed => Result.Ok,
            ConnectionTestOutcome.Failed => Result.Ng,
            ConnectionTestOutcome.Skipped when Fact?.Failure == ConnectionTestFailure.Canceled => Result.Canceled,
            ConnectionTestOutcome.Skipped => Result.Skipped,
            _ => Result.Pending
        };

        /// <summary>
        /// For example, host "example.org" with port 443 gives "example.org:443", and a host
        /// without a port gives just the host. With no host the result is null even if a port is
        /// set.
        /// </summary>
        internal string? Destination => Fact?.TargetHost is { } host
            ? host + (Fact.TargetPort is { } port ? $":{port}" : "")
            : null;

        /// <summary>
        /// Matches on the exception's short type name and takes the first match's NativeCode. This
        /// is null when no socket exception was recorded or when that entry carries no code.
        /// </summary>
        internal int? Socket => Record?.Exceptions
            .FirstOrDefault(e => e.Type == nameof(System.Net.Sockets.SocketException))
            ?.NativeCode;

        /// <summary>
        /// Takes the first recorded exception that carries a gRPC status. Codes shows it only when
        /// no gRPC diagnostic exists at all.
        /// </summary>
        internal int? LibraryGrpc => Record?.Exceptions
            .FirstOrDefault(e => e.GrpcStatus is not null)
            ?.GrpcStatus;

        /// <summary>
        /// Keeps only events that have both a leg and a route stage, and groups them by leg in
        /// order of first appearance. Labels are deduplicated within each leg, so two
        /// RequestViaProxy events on one leg print "プロキシ経由" once. Only the YyApis service names the
        /// leg in its label.
        /// </summary>
        internal IEnumerable<string> Routes =>
            Events.Where(e => e.Leg is not null && RouteLabel(e.Stage) is not null)
                .GroupBy(e => e.Leg!.Value)
                .Select(group =>
                {
                    var label = Service == ConnectionTestService.YyApis
                        ? $"通信経路（{Leg(group.Key)}）"
                        : "通信経路";
                    return $"{label}: {string.Join("・", group.Select(e => RouteLabel(e.Stage)!).Distinct())}";
                });

        /// <summary>
        /// A lazy iterator, so each enumeration re-reads the record and re-runs the lookups. The
        /// output order is fixed: HTTP status, gRPC peer status, then client or library status,
        /// WebSocket close, socket code, then per-exception transport errors.
        /// </summary>
        internal IEnumerable<string> Codes
        {
            get
            {
                if (Record?.HttpStatus is { } status) yield return $"HTTP {status}";

                if (Grpc?.PeerStatus is { } peer)
                    yield return $"gRPC {(int)peer} {peer}（相手・{GrpcSource(Grpc.PeerStatusSource)}）";
                // The client status is shown only when it differs from the peer status. The
                // library status appears only when there is no gRPC diagnostic at all. When a
                // diagnostic exists and the client status matches the peer status or is null,
                // neither status line is produced.
                if (Grpc?.ClientStatus is { } client && client != Grpc?.PeerStatus)
                    yield return $"gRPC {(int)client} {client}（クライアント側）";
                else if (Grpc is null && LibraryGrpc is { } library)
                    yield return $"gRPC {library} {(StatusCode)library}（ライブラリのステータス）";

                if (Fact?.WebSocketCloseStatus is { } websocket)
                    yield return $"WebSocket 終了 {websocket}";

                // The SocketError name is added only for defined values. For example, 10054 gives
                // "Socket 10054 ConnectionReset", and an undefined code drops the name, with
                // TrimEnd removing the leftover space.
                if (Socket is { } socket)
                    yield return $"Socket {socket} {(Enum.IsDefined((System.Net.Sockets.SocketError)socket) ? ((System.Net.Sockets.SocketError)socket).ToString() : "")}".TrimEnd();
                // Exceptions cannot be read without a record, so enumeration stops here when there
                // is none.
                if (Record is null) yield break;
                foreach (var exception in Record.Exceptions)
                {
                    // Unknown HTTP transport errors are skipped. Both transport checks run for
                    // each exception, so a single exception can add two codes.
                    if (exception.HttpTransportError is { } http and not System.Net.Http.HttpRequestError.Unknown)
                        yield return $"HTTP通信 {(int)http} {http}";
                    if (exception.WebSocketTransportError is { } webSocket)
                        yield return $"WebSocket通信 {(int)webSocket} {webSocket}";
                }
            }
        }
    }

    /// <summary>
    /// Declaration order is the sort key for the attention list, so NG items come first, then
    /// Canceled, Skipped and Pending. The overall verdict uses its own separate priority.
    /// </summary>
    private enum Result
    {
        Ok,
        Ng,
        Canceled,
        Skipped,
        Pending
    }

    /// <summary>
    /// When records holds several entries for one service, the last one wins. The capped flag only
    /// adds a note and does not trim the timeline. The offset sets the displayed time zone, and
    /// evidence is appended unchanged at the very end.
    /// </summary>
    internal static string Build(
        ConnectionTestService[] services,
        DiagnosticRecord[] records,
        IReadOnlyList<ConnectionTestReportEvent> timeline,
        IReadOnlyDictionary<ConnectionTestService, ConnectionTestStage> last,
        bool capped,
        string version,
        DateTimeOffset start,
        DateTimeOffset? end,
        DateTimeOffset latest,
        TimeSpan offset,
        string evidence)
    {
        // Converts to a zero offset and prints round-trip ISO 8601 in invariant culture, so these
        // times carry a "+00:00" suffix whatever the machine's zone.
        string Utc(DateTimeOffset time) => time.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        var items = services.Select(service =>
        {
            // A service with no matching record gets a null Record and is reported as Pending. Its
            // events keep their timeline order.
            var record = records.LastOrDefault(r => r.ConnectionTest.Service == service);
            return new Item(service, record, last.TryGetValue(service, out var stage) ? stage : null,
                timeline.Where(e => e.Service == service).ToArray());
        }).ToArray();
        int Count(Result kind) => items.Count(item => item.Result == kind);
        // The priority is NG, then Pending, then Canceled, then Skipped, then OK. One Ng plus one
        // Pending gives "NG", and all Ok plus one Skipped gives "一部未実施". An empty services array
        // counts zero everywhere and gives "OK".
        var overall = Count(Result.Ng) > 0 ? "NG" : Count(Result.Pending) > 0 ? "未完了"
            : Count(Result.Canceled) > 0 ? "中断" : Count(Result.Skipped) > 0 ? "一部未実施" : "OK";
        var text = new StringBuilder("YYデスクトップ字幕 接続テスト結果").AppendLine();
        text.AppendLine($"総合判定: {overall}（OK {Count(Result.Ok)} / NG {Count(Result.Ng)} / 未実施 {Count(Result.Skipped)} / 中断 {Count(Result.Canceled)} / 未完了 {Count(Result.Pending)}）");
        text.AppendLine($"アプリバージョン: {version}");
        text.AppendLine($"開始 (UTC): {Utc(start)}");
        text.AppendLine($"最終判定 (UTC): {(end.HasValue ? Utc(end.Value) : "なし")}　最終観測 (UTC): {Utc(latest)}");
        // OrderBy is stable, so items with the same result keep the order of the services array.
        var attention = items.Where(item => item.Result != Result.Ok)
            .OrderBy(item => item.Result).ToArray();
        text.AppendLine().AppendLine("【要確認】");
        if (attention.Length == 0) text.AppendLine("NG・未実施・中断なし。");
        foreach (var item in attention)
        {
            // Materialised once because Codes re-evaluates on every enumeration and is needed for
            // both the length check and the join.
            var codes = item.Codes.ToArray();
            text.AppendLine($"{item.Name}: {Label(item.Result)}");
            // The stage comes from the caller's last-stage map, but the timestamp comes from the
            // last event that has a stage. If the map and the timeline disagree, these two can
            // describe different events.
            if (item.Last is { } lastStage)
                text.AppendLine($"  最後に観測した段階: {Stage(lastStage)}" + (item.Events.LastOrDefault(e => e.Stage is not null) is { } lastEvent ? $"（{lastEvent.Timestamp}）" : ""));
            if (item.Events.LastOrDefault(e => e.Outcome is not null) is { } outcomeEvent)
                text.AppendLine($"  判定時刻: {outcomeEvent.Timestamp}");
            if (item.Destination is not null) text.AppendLine($"  接続先（設定値）: {item.Destination}");
            if (codes.Length > 0) text.AppendLine($"  コード: {string.Join(" / ", codes)}");
            // Only called for items that are not Ok, which Advice depends on when it dereferences
            // Fact.
            var (means, next) = Advice(item);
            text.AppendLine($"  意味: {means}");
            text.AppendLine($"  次に確認: {next}");
        }
        // Based only on the InvalidManual proxy mode. It never affects Result or the overall
        // verdict, as the heading states.
        var invalidProxy = items.Where(item => item.Fact?.ProxyMode == ConnectionTestProxyMode.InvalidManual).ToArray();
        if (invalidProxy.Length > 0)
        {
            text.AppendLine().AppendLine("【設定上の注意（この注意だけではNGになりません）】");
            text.AppendLine($"手動プロキシ設定が無効: {string.Join("、", invalidProxy.Select(item => item.Name))}");
            text.AppendLine("プロキシ必須の環境では、アプリの手動設定を確認し、上記のUTC時刻と接続先でプロキシログを照合してください。");
        }
        text.AppendLine().AppendLine("【全テスト】");
        foreach (var item in items)
        {
            var extra = new List<string>();
            // Parts are joined in this order: elapsed time, HTTP status, routes, gRPC peer status.
            // An item with none of them prints without parentheses.
            if (item.Fact?.ElapsedMilliseconds is { } elapsed) extra.Add($"{elapsed} ms");
            if (item.Record?.HttpStatus is { } http) extra.Add($"HTTP {http}");
            extra.AddRange(item.Routes);
            if (item.Grpc?.PeerStatus is { } peer)
                extra.Add($"gRPC {(int)peer} {peer}（{GrpcSource(item.Grpc.PeerStatusSource)}）");
            text.AppendLine($"- {item.Name}: {Label(item.Result)}" + (extra.Count > 0 ? $"（{string.Join(" / ", extra)}）" : ""));
        }
        var yyApis = items.FirstOrDefault(item => item.Service == ConnectionTestService.YyApis);
        // Uses the last half-close-completed event of the YyApis item. No line is printed when
        // YyApis is absent or that stage was never observed.
        var completedSend = yyApis?.Events.LastOrDefault(e => e.Stage == ConnectionTestStage.GrpcHalfCloseCompleted);
        if (completedSend is not null)
        {
            var observed = yyApis!.Events.LastOrDefault(e => e.Stage == ConnectionTestStage.GrpcPeerStatusObserved);
            // The line is printed only when the status was observed at or after the half-close.
            // For example, half-close at 1200 ms and status at 1450 ms prints 250 ms, with the int
            // cast truncating any fraction.
            if (observed is not null && observed.Elapsed >= completedSend.Elapsed)
                text.AppendLine($"参考（今回のYYAPIs）: 送信側を閉じてから相手が返した最終ステータスの観測まで {(int)(observed.Elapsed - completedSend.Elapsed).TotalMilliseconds} ms。初期接続にかかった時間とは異なります。");
        }
        // Expresses the start time in the given offset to obtain its "zzz" text, for example
        // "+09:00".
        var zone = start.ToOffset(offset).ToString("zzz", CultureInfo.InvariantCulture);
        text.AppendLine().AppendLine($"【詳細と時系列】時刻は実行開始時の端末時差 {zone}、+ms はテスト全体開始からの経過。");
        text.AppendLine("DNS・TCP・TLSは、今回観測したイベントを掲載しています。");
        // The 256 limit is only stated here; Build does not enforce it, and the caller signals
        // truncation through capped.
        if (capped) text.AppendLine("時系列は最大256件。以降のイベントは省略されることがあります。");
        foreach (var item in items)
        {
            text.AppendLine().AppendLine($"■ {item.Name} / {Label(item.Result)}");
            Details(text, item);
            foreach (var e in item.Events)
            {
                // Events without a stage are outcome events. Passed wins first, then a Canceled
                // failure regardless of outcome, then Skipped, and anything else prints NG. Unlike
                // Item.Result, this mapping never yields Pending.
                var then = e.Stage is { } stage ? Stage(stage) : $"判定: {Label(e.Outcome == ConnectionTestOutcome.Passed ? Result.Ok : e.Failure == ConnectionTestFailure.Canceled ? Result.Canceled : e.Outcome == ConnectionTestOutcome.Skipped ? Result.Skipped : Result.Ng)}";
                // Integer division truncates to whole milliseconds, padded to at least three
                // digits, so 45.9 ms prints "+045" and 1234 ms prints "+1234".
                text.AppendLine($"  {e.Timestamp} | +{e.Elapsed.Ticks / TimeSpan.TicksPerMillisecond:000} ms | "
                    + $"{(e.Leg is not null ? $"[{Leg(e.Leg.Value)}] " : "")}{then}"
                    + $"{(e.Status is not null ? $" / HTTP {e.Status}" : "")}{(e.Duration is not null ? $" / この段階 {e.Duration} ms" : "")}");
            }
        }
        text.AppendLine().AppendLine("【サポート用データ】機械処理用。通常は上の日本語欄をご確認ください。");
        // Appended verbatim with no trailing newline added.
        text.Append(evidence);
        return text.ToString();
    }

    /// <summary>
    /// The default arm covers Pending.
    /// </summary>
    private static string Label(Result value) => value switch
    {
        Result.Ok => "OK",
        Result.Ng => "NG",
        Result.Canceled => "中断",
        Result.Skipped => "未実施",
        _ => "未完了"
    };

    /// <summary>
    /// Any source other than ResponseTrailers is labelled as initial headers.
    /// </summary>
    private static string GrpcSource(GrpcPeerStatusSource source) => source == GrpcPeerStatusSource.ResponseTrailers
        ? "終了時ヘッダー"
        : "初期ヘッダー";

    /// <summary>
    /// Prints the destination again, so an item in the attention list shows it in both sections.
    /// </summary>
    private static void Details(StringBuilder text, Item item)
    {
        if (item.Destination is not null) text.AppendLine($"  接続先（設定値）: {item.Destination}");
        if (item.Fact is { } fact)
        {
            if (fact.Protocol != ConnectionTestProtocol.None) text.AppendLine($"  プロトコル: {fact.Protocol}");
            if (fact.TimeoutMilliseconds is { } timeout) text.AppendLine($"  待機上限: {timeout} ms");
            if (fact.HasPacConfiguration == true) text.AppendLine("  PAC設定あり。");
        }
        if (item.Grpc is { } grpc)
        {
            // Http2 gets the conventional "HTTP/2" spelling, while other known versions print
            // their enum name.
            if (grpc.HttpVersion != GrpcHttpVersion.Unknown)
                text.AppendLine($"  応答HTTP: {(grpc.HttpVersion == GrpcHttpVersion.Http2 ? "HTTP/2" : grpc.HttpVersion.ToString())}");
            if (grpc.HalfClosed) text.AppendLine("  送信側クローズ: 完了");
            if (grpc.ResponseEos) text.AppendLine("  正常な応答終端を観測");
            if (grpc.PeerStatus is { } peer)
                text.AppendLine($"  相手のステータス: {(int)peer} {peer}（{GrpcSource(grpc.PeerStatusSource)}）");
            // Printed only when the client status differs from the peer status, matching the rule
            // used in Codes.
            if (grpc.ClientStatus is { } client && client != grpc.PeerStatus)
                text.AppendLine($"  クライアント側判定: {(int)client} {client}（相手の最終ステータスとは別）");
            if (grpc.YyErrorObserved) text.AppendLine("  YYのアプリケーションエラー通知を受信（詳細本文は記録しません）。");
        }
    }

    /// <summary>
    /// Checks are tried in priority order: Pending, Canceled, HTTP 4xx/5xx, a non-OK gRPC peer
    /// status, a WebSocket close other than 1000, socket reset or timeout, and finally the recorded
    /// failure kind. The first match wins, so an HTTP 503 hides any failure kind that was also
    /// recorded.
    /// </summary>
    private static (string meaning, string next) Advice(Item item)
    {
        if (item.Result == Result.Pending) return ("テストは実行中です。", "テストの終了を待つか、再実行後のログで確認してください。");
        if (item.Result == Result.Canceled) return ("テストは途中で中断されました。", "中断せずに再実行してください。");
        // Pending covers every item with a null Fact, and Ok items never reach Advice, so Fact is
        // non-null from here on.
        var fact = item.Fact!;
        // Only statuses 400 to 599 enter this switch; 418, for example, gets the generic HTTP
        // text. Other statuses fall through to the later checks.
        if (item.Record?.HttpStatus is { } http and >= 400 and <= 599) return http switch
        {
            400 => ("要求が拒否されました。", "接続先・プロトコル・アプリのバージョンを確認してください。"),
            401 => ("応答元が認証を受け付けませんでした。", "サインイン状態とトークンの有効期限を確認してください。"),
            403 => ("アクセス拒否の応答です。", "権限、ゲートウェイ／WAF、プロキシの許可設定を照合してください。"),
            404 => ("要求された接続先が見つからないとの応答です。", "利用環境と接続先の設定を確認してください。"),
            407 => ("プロキシ認証を要求する応答を確認しました。", "当該時刻のプロキシログと、認証方式・許可された認証情報・対象ポートの設定を確認してください。"),
            408 => ("応答元が要求を待機中にタイムアウトしました。", "接続先と上記の時刻で、プロキシ／ファイアウォール／サーバーのログを照合してください。"),
            429 => ("利用回数またはレートの制限が報告されました。", "サービスの利用上限と再試行間隔を確認してください。"),
            502 => ("ゲートウェイが上流の応答に問題があると報告しました。", "接続先と上記の時刻で、プロキシ／ファイアウォール／サーバーのログを照合してください。"),
            503 => ("一時的に利用できないとの応答です。", "接続先と上記の時刻で、プロキシ／ファイアウォール／サーバーのログを照合してください。"),
            504 => ("ゲートウェイが上流からの応答を待つ間にタイムアウトしました。", "接続先と上記の時刻で、プロキシ／ファイアウォール／サーバーのログを照合してください。"),
            _ => ("HTTPエラーが返りました。", "接続先と上記の時刻で、プロキシ／ファイアウォール／サーバーのログを照合してください。")
        };
        // OK peer statuses fall through, so a clean gRPC status still lets a WebSocket, socket or
        // failure cause decide the advice.
        if (item.Grpc?.PeerStatus is { } peer and not StatusCode.OK) return peer switch
        {
            StatusCode.Unauthenticated => ("相手がgRPC認証を拒否しました。", "YYのサインイン状態とトークンの有効期限を確認してください。"),
            StatusCode.PermissionDenied => ("相手がgRPCの権限不足を返しました。", "サービスとゲートウェイ側のアクセス許可を確認してください。"),
            StatusCode.ResourceExhausted => ("相手がgRPCの利用上限を返しました。", "利用上限と再試行間隔を確認してください。"),
            StatusCode.DeadlineExceeded => ("相手がgRPCの期限超過を返しました。", "接続先と上記の時刻で、プロキシ／ファイアウォール／サーバーのログを照合してください。"),
            StatusCode.InvalidArgument or StatusCode.FailedPrecondition => ("相手が要求内容または操作を受け付けませんでした。", "利用アプリとサーバーのAPI互換性を確認してください。"),
            StatusCode.Unavailable or StatusCode.Internal => ("相手がgRPCのサービス利用不可または内部エラーを返しました。", "接続先と上記の時刻で、プロキシ／ファイアウォール／サーバーのログを照合してください。"),
            _ => ("相手がgRPCエラーを返しました。", "接続先と上記の時刻で、プロキシ／ファイアウォール／サーバーのログを照合してください。")
        };
        // 1000, the normal WebSocket closure code, is excluded so that a clean close falls through
        // to the later checks.
        if (fact.WebSocketCloseStatus is { } close and not 1000) return close switch
        {
            1006 => ("WebSocketは異常終了し、相手からの終了フレームは観測していません。", "接続先と上記の時刻で、プロキシ／ファイアウォール／サーバーのログを照合してください。"),
            1002 => ("WebSocketのプロトコルエラーです。", "WebSocket対応とプロキシのUpgrade許可を確認してください。"),
            1008 => ("WebSocketのポリシー違反が報告されました。", "接続先と中継機器のアクセス制限を確認してください。"),
            _ => ("WebSocketの終了を観測しました。", "接続先と上記の時刻で、プロキシ／ファイアウォール／サーバーのログを照合してください。")
        };
        // The stored native code is compared against the SocketError numeric values.
        if (item.Socket == (int)System.Net.Sockets.SocketError.ConnectionReset)
            return ("TCP接続のリセットを検出しました。", "接続先と上記の時刻で、プロキシ／ファイアウォール／サーバーのログを照合してください。");
        if (item.Socket == (int)System.Net.Sockets.SocketError.TimedOut)
            return ("ソケットがタイムアウトしました。", "接続先と上記の時刻で、プロキシ／ファイアウォール／サーバーのログを照合してください。");
        // The last resort, keyed on the recorded failure kind; unlisted kinds, including None, get
        // the generic error text.
        return fact.Failure switch
        {
            ConnectionTestFailure.LoginRequired => ("ログインが必要なため実施できませんでした。", "ログイン後に再実行してください。"),
            ConnectionTestFailure.EndpointNotConfigured => ("必要な接続先または設定がないため実施できませんでした。", "接続先と診断に必要な設定を確認してください。"),
            ConnectionTestFailure.NetworkUnavailable => ("ネットワーク接続を利用できませんでした。", "端末のネットワーク接続とVPNの要否を確認してください。"),
            ConnectionTestFailure.DnsFailure => ("名前解決の失敗を観測しました。", "接続先またはプロキシのホスト名とDNSログを照合してください。"),
            ConnectionTestFailure.ConnectionRefused => ("TCP接続が拒否されました。", "待ち受けポートとファイアウォール／プロキシの許可設定を確認してください。"),
            ConnectionTestFailure.TlsFailure => ("TLSの接続確立または証明書検証に失敗しました。", "証明書の信頼チェーン、端末時刻、プロキシのTLS検査を確認してください。"),
            ConnectionTestFailure.Timeout => ("待機上限までに完了を観測できませんでした。", "接続先と上記の時刻で、プロキシ／ファイアウォール／サーバーのログを照合してください。"),
            ConnectionTestFailure.ProxyConnectionFailed => ("プロキシ接続またはトンネルでの失敗が報告されました。", "プロキシのCONNECT・認証・宛先ポート許可とログを確認してください。"),
            ConnectionTestFailure.ProxyAuthenticationFailed => ("プロキシ認証に関する失敗が疑われます。", "認証設定とプロキシログを確認してください。"),
            ConnectionTestFailure.AuthenticationFailed => ("認証に失敗しました。", "サインイン状態とトークンの有効期限を確認してください。"),
            ConnectionTestFailure.AccessDenied => ("アクセス拒否が報告されました。", "サービス権限と中継機器の許可設定を確認してください。"),
            ConnectionTestFailure.GrpcHttp2NegotiationFailed => ("HTTP/2の確立に失敗したとクライアントが報告しました。", "HTTP/2・ALPN対応、プロキシのCONNECTとTLS検査ポリシーを確認してください。"),
            ConnectionTestFailure.GrpcFinalStatusUnobserved or ConnectionTestFailure.GrpcIncomplete => ("gRPCの応答が疎通の完了条件を満たしませんでした。", "接続先と上記の時刻で、プロキシ／ファイアウォール／サーバーのログを照合してください。"),
            ConnectionTestFailure.GrpcYyError => ("相手からYYアプリケーションエラーを受信しました。詳細本文は記録していません。", "接続先と上記の時刻で、プロキシ／ファイアウォール／サーバーのログを照合してください。"),
            _ => ("接続テストでエラーが発生しました。", "接続先と上記の時刻で、プロキシ／ファイアウォール／サーバーのログを照合してください。")
        };
    }

    /// <summary>
    /// An unknown leg maps to an empty string, which the timeline prints as "[] ".
    /// </summary>
    private static string Leg(ConnectionTestLeg leg) => leg switch
    {
        ConnectionTestLeg.WebApi => "VELVERO API",
        ConnectionTestLeg.WebSocket => "WebSocket接続",
        ConnectionTestLeg.GrpcAuthorization => "YY認証",
        ConnectionTestLeg.GrpcStream => "gRPCストリーム",
        _ => ""
    };

    /// <summary>
    /// Returns null for every non-route stage; Routes relies on this to filter events.
    /// </summary>
    private static string? RouteLabel(ConnectionTestStage? stage) => stage switch
    {
        ConnectionTestStage.RequestDirect => "直接接続",
        ConnectionTestStage.RequestViaProxy => "プロキシ経由",
        ConnectionTestStage.WindowsPolicyDirect => "直接接続（Windows設定の判定）",
        ConnectionTestStage.WindowsPolicyProxy => "プロキシ経由（Windows設定の判定）",
        _ => null
    };

    /// <summary>
    /// The four route stages reuse RouteLabel behind a "通信経路: " prefix, and any unlisted stage
    /// prints the generic "通信イベント".
    /// </summary>
    private static string Stage(ConnectionTestStage stage) => stage switch
    {
        ConnectionTestStage.RequestDirect or ConnectionTestStage.RequestViaProxy
            or ConnectionTestStage.WindowsPolicyDirect or ConnectionTestStage.WindowsPolicyProxy
            => "通信経路: " + RouteLabel(stage),
        ConnectionTestStage.Started => "テスト開始",
        ConnectionTestStage.NetworkAvailabilityCheck => "端末のネットワーク状態を確認",
        ConnectionTestStage.HttpTokenRequest => "トークン確認を開始",
        ConnectionTestStage.HttpTokenResult => "トークン確認の応答を受信",
        ConnectionTestStage.WebSocketEndpointPreparation => "WebSocketの接続先を準備",
        ConnectionTestStage.WebSocketConnect => "WebSocket接続を開始",
        ConnectionTestStage.WebSocketProxyConfigured => "WebSocketのプロキシ設定を適用",
        ConnectionTestStage.WebSocketStartReturned => "WebSocketの接続開始処理から復帰",
        ConnectionTestStage.WebSocketWaitForUpgrade => "WebSocketの接続確立を待機",
        ConnectionTestStage.GrpcTokenPreparation => "YYAPIsの認証を準備",
        ConnectionTestStage.GrpcChannelSetup => "gRPCチャネルを準備",
        ConnectionTestStage.GrpcProxyConfigured => "gRPCのプロキシ設定を適用",
        ConnectionTestStage.GrpcInitialWrite => "gRPCの初期設定送信を待機",
        ConnectionTestStage.GrpcInitialWriteCompleted => "gRPC初期設定の書き込み完了（最終判定ではない）",
        ConnectionTestStage.GrpcHalfCloseStarted => "gRPC送信側のクローズを開始（音声なし）",
        ConnectionTestStage.GrpcHalfCloseCompleted => "gRPC送信側のクローズ完了（応答受信は継続）",
        ConnectionTestStage.GrpcReceiveStarted => "gRPC応答の受信を開始",
        ConnectionTestStage.GrpcReceiveEnded => "gRPC応答の正常終端を観測",
        ConnectionTestStage.GrpcYyErrorObserved => "YYのエラー通知を受信（本文は省略）",
        ConnectionTestStage.GrpcPeerStatusObserved => "gRPCの最終ステータスを終了時ヘッダーで観測",
        ConnectionTestStage.GrpcInitialHeaderStatusObserved => "gRPCのステータスを初期ヘッダーで観測",
        ConnectionTestStage.GrpcClientStatusOnly => "gRPCのクライアント側ステータスのみ観測",
        ConnectionTestStage.GrpcFinalStatusNotObserved => "gRPCの応答が完了条件を満たさず",
        ConnectionTestStage.ManagedProxyPolicyStarted => ".NET: アプリのプロキシ設定を評価開始",
        ConnectionTestStage.ManagedProxyPolicyEnded => ".NET: プロキシ設定の評価終了",
        ConnectionTestStage.ManagedHttpStarted => ".NET: HTTP要求を開始",
        ConnectionTestStage.ManagedHttpEnded => ".NET: HTTP要求処理を終了",
        ConnectionTestStage.ManagedConnectionQueueEnded => ".NET: 接続キュー待ち終了（接続確立時間ではない）",
        ConnectionTestStage.ManagedRequestHeadersStarted => ".NET: 要求ヘッダー送信を開始",
        ConnectionTestStage.ManagedRequestHeadersEnded => ".NET: 要求ヘッダー送信を終了",
        ConnectionTestStage.ManagedResponseHeadersStarted => ".NET: 応答ヘッダーの受信待ちを開始",
        ConnectionTestStage.ManagedResponseHeadersReceived => ".NET: 応答ステータスを取得",
        ConnectionTestStage.ManagedDnsStarted => ".NET: 名前解決を開始",
        ConnectionTestStage.ManagedDnsEnded => ".NET: 名前解決が終了",
        ConnectionTestStage.ManagedDnsFailed => ".NET: 名前解決に失敗",
        ConnectionTestStage.ManagedTcpStarted => ".NET: TCP接続を開始",
        ConnectionTestStage.ManagedTcpEnded => ".NET: TCP接続処理が終了",
        ConnectionTestStage.ManagedTcpFailed => ".NET: TCP接続に失敗",
        ConnectionTestStage.ManagedTlsStarted => ".NET: TLS接続を開始",
        ConnectionTestStage.ManagedTlsEnded => ".NET: TLS接続処理が終了",
        ConnectionTestStage.ManagedTlsFailed => ".NET: TLS接続に失敗",
        _ => "通信イベント"
    };
}
