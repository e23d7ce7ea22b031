/*
 * Turns failures of web API, WebSocket and YYAPIs gRPC calls into a one-line summary in Japanese
 * or English, picked from the current UI culture. Each public builder chooses a summary from a
 * status code, an exception type or keywords in the detail text, then passes it to Combine.
 * Combine appends the detail on a second line after trimming it and cutting it to 220 characters.
 * All keyword tests share one case-insensitive substring check that treats null as empty text.
 */
using System;
using Grpc.Core;

namespace ZalreLia.Network.Diagnostics
{
    internal static class CommunicationErrorMessages
    {
        public static string BuildWebApiMessage(
            System.Net.HttpStatusCode? statusCode = null,
            string? detail = null)
        {
            // Checks run in order and the first match wins: proxy auth (407), then 401/403, then
            // 408 or timeout text, then any 5xx, then offline text, then a generic failure. A 500
            // whose detail says "timed out" is therefore reported as a timeout.
            var summary = statusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired
                ? Properties.Resources.AccessBlockedNetworkIssue
                : statusCode == System.Net.HttpStatusCode.Unauthorized || statusCode == System.Net.HttpStatusCode.Forbidden
                    ? IsJapanese()
                        ? "WEB API の認証に失敗しました。"
                        : "WEB API authentication failed."
                    : statusCode == System.Net.HttpStatusCode.RequestTimeout || ContainsTimeout(detail)
                        ? IsJapanese()
                            ? "WEB API の応答がタイムアウトしました。"
                            : "WEB API request timed out."
                        : statusCode.HasValue && (int)statusCode.Value >= 500
                            ? IsJapanese()
                                ? "WEB API サーバーでエラーが発生しました。"
                                : "The WEB API server returned an error."
                            : LooksLikeOffline(detail)
                    ? Properties.Resources.NoNetworkConnection
                    : IsJapanese()
                        ? "WEB API 通信に失敗しました。"
                        : "WEB API communication failed.";

            return Combine(summary, detail);
        }

        public static string BuildWebSocketMessage(string? detail = null, bool disconnected = false)
        {
            // Proxy keywords win over timeout keywords, and both win over the disconnected flag,
            // so a disconnect whose detail mentions "proxy" is reported as blocked access.
            var summary = LooksLikeProxy(detail)
                ? Properties.Resources.AccessBlockedNetworkIssue
                : ContainsTimeout(detail)
                    ? IsJapanese()
                        ? "WebSocket 接続がタイムアウトしました。"
                        : "WebSocket connection timed out."
                    : disconnected
                        ? IsJapanese()
                            ? "WebSocket の通信が切断されました。"
                            : "The WebSocket connection was disconnected."
                        : IsJapanese()
                            ? "WebSocket 接続に失敗しました。"
                            : "Failed to connect to WebSocket.";

            return Combine(summary, detail);
        }

        public static string BuildRenlaNorMessage(StatusCode statusCode, string? detail = null)
        {
            // Codes with no arm, such as NotFound, AlreadyExists, Cancelled or OK, fall through to
            // the generic error summary.
            var summary = statusCode switch
            {
                StatusCode.Unauthenticated or StatusCode.PermissionDenied =>
                    IsJapanese()
                        ? "YYAPIs の認証に失敗しました。"
                        : "YYAPIs authentication failed.",
                StatusCode.ResourceExhausted =>
                    Properties.Resources.ServiceBusy,
                StatusCode.DeadlineExceeded =>
                    IsJapanese()
                        ? "YYAPIs の応答がタイムアウトしました。"
                        : "YYAPIs request timed out.",
                StatusCode.Unavailable =>
                    IsJapanese()
                        ? "YYAPIs に接続できませんでした。"
                        : "Unable to connect to YYAPIs.",
                StatusCode.Unknown or StatusCode.Internal or StatusCode.DataLoss or StatusCode.Aborted =>
                    IsJapanese()
                        ? "YYAPIs サーバーまたは通信でエラーが発生しました。"
                        : "YYAPIs server or communication error occurred.",
                StatusCode.InvalidArgument or StatusCode.FailedPrecondition or StatusCode.OutOfRange or StatusCode.Unimplemented =>
                    IsJapanese()
                        ? "YYAPIs の内部設定エラーが発生しました。"
                        : "YYAPIs client configuration error occurred.",
                _ => IsJapanese()
                    ? "YYAPIs でエラーが発生しました。"
                    : "YYAPIs error occurred."
            };

            return Combine(summary, detail);
        }

        public static string BuildRenlaNorMessage(Exception ex, string? detail = null)
        {
            // A missing native library or a wrong-architecture image is caught before any keyword
            // test, so a message such as "network" inside it cannot turn it into a proxy or
            // offline summary.
            if (ex is DllNotFoundException or BadImageFormatException)
            {
                return Combine(
                    IsJapanese()
                        ? "YYAPIs の音声認識準備に失敗しました。必要な実行ファイルまたは依存 DLL を確認してください。"
                        : "YYAPIs speech preparation failed. Check the required runtime files and dependent DLLs.",
                    detail ?? ex.Message);
            }

            // Text from detail is preferred over the exception message. When this matches, only
            // the resource string is returned and no detail is appended.
            if (LooksLikeProxy(detail ?? ex?.Message))
            {
                return Properties.Resources.AccessBlockedNetworkIssue;
            }

            // Example: detail null and ex.Message "The operation has timed out." matches "timed
            // out" and gives the timeout summary followed by that message.
            if (ContainsTimeout(detail ?? ex?.Message))
            {
                return Combine(
                    IsJapanese()
                        ? "YYAPIs の応答がタイムアウトしました。"
                        : "YYAPIs request timed out.",
                    detail ?? ex?.Message);
            }

            return Combine(
                IsJapanese()
                    ? "YYAPIs の内部処理でエラーが発生しました。"
                    : "YYAPIs internal processing error occurred.",
                detail ?? ex?.Message);
        }

        private static string Combine(string summary, string? detail)
        {
            // Normalizing first means a detail that is only whitespace leaves the summary alone,
            // with no trailing newline.
            detail = Normalize(detail);
            if (string.IsNullOrWhiteSpace(detail))
            {
                return summary;
            }

            return summary + Environment.NewLine + detail;
        }

        private static string Normalize(string? detail)
        {
            if (string.IsNullOrWhiteSpace(detail))
            {
                return string.Empty;
            }

            detail = detail.Trim();
            // Example: a 300-character detail keeps its first 220 characters after trimming; the
            // cut is by UTF-16 code units.
            return detail.Length <= 220 ? detail : detail[..220];
        }

        private static bool ContainsTimeout(string? detail)
        {
            // "deadlineexceeded" matches only the unspaced form, so "Deadline Exceeded" with a
            // space is not caught here.
            return Contains(detail, "timeout") || Contains(detail, "timed out") || Contains(detail, "deadlineexceeded");
        }

        private static bool LooksLikeOffline(string? detail)
        {
            // "network" is a broad match, so any detail that contains that word is treated as
            // offline when the status checks before it did not match.
            return Contains(detail, "network")
                || Contains(detail, "name or service not known")
                || Contains(detail, "host is unknown")
                || Contains(detail, "actively refused")
                || Contains(detail, "no such host")
                || Contains(detail, "temporarily unavailable");
        }

        private static bool LooksLikeProxy(string? detail)
        {
            // "407" is matched anywhere in the text, including inside longer numbers.
            return Contains(detail, "407") || Contains(detail, "proxy") || Contains(detail, "authentication required");
        }

        private static bool Contains(string? value, string keyword)
        {
            // A null value becomes empty text, so every keyword test returns false for a missing
            // detail.
            return (value ?? string.Empty).IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsJapanese()
        {
            // Reads the UI culture of the calling thread on each call, so "ja-JP" or plain "ja"
            // both select Japanese and any other culture selects English.
            return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("ja", StringComparison.OrdinalIgnoreCase);
        }
    }
}
