/*
 * Records warnings and errors from across the app as diagnostic records that identify the calling
 * method, never the message text. Each public entry point reads its caller from the stack and
 * passes it to Write, along with any exception, HTTP status or summary detail. Write builds a
 * record through DiagnosticSanitizer and hands it to DiagnosticLogStore. Warnings must pass
 * IsNetworkWarning first and are dropped otherwise, while errors and fatals always reach Write.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Net;
using ZalreLia.Services.AI;

namespace ZalreLia.Infrastructure.Logging
{
    public class ClsLog
    {
        public static bool ShowName = true;
        public static string StrFormat = "{0}.{1}() {2}";

        public static bool IsDebug => false;

        public static void Debug(string msg)
        {

        }

        public static void Debug(string format, params object[] para)
        {

        }

        public static void Info(string msg)
        {

        }

        public static void Info(string format, params object[] para)
        {

        }

        /// <summary>
        /// NoInlining keeps this method as its own stack frame, so StackFrame(1) resolves to the
        /// method that called Warn rather than one further up; every entry point below relies on
        /// the same attribute. The message only decides whether anything is recorded.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warn(string msg)
        {
            var caller = new System.Diagnostics.StackFrame(1).GetMethod();
            if (IsNetworkWarning(caller, msg)) Write(DiagnosticKind.Warning, caller);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warn(string format, params object[] para)
        {
            var caller = new System.Diagnostics.StackFrame(1).GetMethod();
            // Only the format string is tested, not the formatted arguments, and the first
            // Exception among para, if any, is attached.
            if (IsNetworkWarning(caller, format)) Write(DiagnosticKind.Warning, caller, FindException(para));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(Exception ex)
        {
            Write(DiagnosticKind.Error, new System.Diagnostics.StackFrame(1).GetMethod(), ex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(HttpStatusCode status)
        {
            Write(DiagnosticKind.Error, new System.Diagnostics.StackFrame(1).GetMethod(), httpStatus: (int)status);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string msg)
        {
            // The message is not passed on, so the record names only the caller.
            Write(DiagnosticKind.Error, new System.Diagnostics.StackFrame(1).GetMethod());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string format, params object[] para)
        {
            Write(DiagnosticKind.Error, new System.Diagnostics.StackFrame(1).GetMethod(), FindException(para));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(Exception ex, string msg)
        {
            Write(DiagnosticKind.Error, new System.Diagnostics.StackFrame(1).GetMethod(), ex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(Exception ex, string format, params object[] para)
        {
            Write(DiagnosticKind.Error, new System.Diagnostics.StackFrame(1).GetMethod(), ex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Fatal(string msg)
        {
            Write(DiagnosticKind.Fatal, new System.Diagnostics.StackFrame(1).GetMethod());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Fatal(string format, params object[] para)
        {
            Write(DiagnosticKind.Fatal, new System.Diagnostics.StackFrame(1).GetMethod(), FindException(para));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Fatal(string msg, Exception ex)
        {
            Write(DiagnosticKind.Fatal, new System.Diagnostics.StackFrame(1).GetMethod(), ex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Fatal(Exception ex, string format, params object[] para)
        {
            Write(DiagnosticKind.Fatal, new System.Diagnostics.StackFrame(1).GetMethod(), ex);
        }

        /// <summary>
        /// Returns the first argument that is an Exception, or null when the array is null or holds
        /// none; any later exceptions in the same call are not kept.
        /// </summary>
        private static Exception FindException(object[] values)
        {
            if (values == null) return null;
            return values.OfType<Exception>().FirstOrDefault();
        }

        /// <summary>
        /// Builds the same kind of record Write stores, but returns it serialized instead of
        /// writing it, with the method that called DescribeException as its source.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static string DescribeException(Exception exception)
        {
            return DiagnosticSanitizer.Serialize(DiagnosticSanitizer.Create(
                DiagnosticKind.Error,
                new System.Diagnostics.StackFrame(1).GetMethod(),
                exception));
        }
        /// <summary>
        /// The status argument lands in the record's HttpStatus field, next to the summary-specific
        /// fields.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SummaryError(MiniSummaryFailure reason, int? status = null, Exception exception = null, string responseStatus = null, int? textLength = null) => Write(DiagnosticKind.Error, new System.Diagnostics.StackFrame(1).GetMethod(), exception, status, reason, responseStatus, textLength);
        private static void Write(DiagnosticKind kind, MethodBase caller, Exception exception = null, int? httpStatus = null,
            MiniSummaryFailure? summaryFailure = null, string responseStatus = null, int? textLength = null)
        {
            try
            {
                // The Summary area is chosen only when a summary failure is given; otherwise null
                // is passed as the area.
                var record = DiagnosticSanitizer.Create(kind, caller, exception, summaryFailure.HasValue ? DiagnosticArea.Summary : null);
                record.SummaryFailure = summaryFailure; record.SummaryResponseStatus = responseStatus;
                record.SummaryTextLength = textLength;
                record.HttpStatus = httpStatus;
                DiagnosticLogStore.Write(record);
            }
            catch
            {
                // Diagnostic persistence is best-effort and must not affect user flows.
            }
        }

        /// <summary>
        /// Tests the caller's full type name and the message, joined by a space, as
        /// case-insensitive substrings. The exclusion list wins, so 'request timeout skipped'
        /// returns false even though 'timeout' matches. Because matching is by substring, 'connect'
        /// also covers 'connection', and a type such as Foo.ApiClient makes every warning from it
        /// count.
        /// </summary>
        private static bool IsNetworkWarning(MethodBase caller, string message)
        {
            var text = (caller?.DeclaringType?.FullName ?? "") + " " + message;
            if (new[] { "ui update", "dialog close", "window position", "canceled", "cancelled", "skipped",
                "trimmed", "buffer limit", "performance", "perftiming" }.Any(word =>
                    text.Contains(word, StringComparison.OrdinalIgnoreCase)))
                return false;
            return new[] { "network", "http", "api", "proxy", "websocket", "socket", "grpc", "reconnect", "connection",
                "connect", "disconnect", "response", "statuscode", "timeout", "dns", "ssl", "tls", "pipe", "407" }
                    .Any(word => text.Contains(word, StringComparison.OrdinalIgnoreCase));
        }

        public static void Setup()
        {
        }

        public static void Close()
        {
        }
    }
}
