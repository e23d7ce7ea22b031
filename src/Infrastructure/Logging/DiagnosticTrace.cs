/*
 * Debug and Trace entry points that, when their compilation symbol is defined, record only an
 * exception argument as an Error diagnostic attributed to the calling method. Format strings and
 * other values are never logged, and calls disappear when the symbol is undefined.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ZalreLia.Infrastructure.Logging;

internal static class DiagnosticTrace
{
    /// <summary>
    /// NoInlining keeps this method in its own frame, so StackFrame(1) resolves to the caller
    /// rather than the caller's caller.
    /// </summary>
    [Conditional("DEBUG")]
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Debug(object? value)
    {
        if (value is Exception exception) Write(exception, new StackFrame(1).GetMethod());
    }

    [Conditional("DEBUG")]
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Debug(string format, params object?[]? values)
    {
        // Only the first Exception among the values is recorded; the format string is ignored.
        var exception = values?.OfType<Exception>().FirstOrDefault();
        if (exception is not null) Write(exception, new StackFrame(1).GetMethod());
    }

    [Conditional("TRACE")]
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Trace(object? value)
    {
        if (value is Exception exception) Write(exception, new StackFrame(1).GetMethod());
    }

    [Conditional("TRACE")]
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Trace(string format, params object?[]? values)
    {
        var exception = values?.OfType<Exception>().FirstOrDefault();
        if (exception is not null) Write(exception, new StackFrame(1).GetMethod());
    }

    /// <summary>
    /// Any failure while building or storing the record is swallowed.
    /// </summary>
    private static void Write(Exception exception, MethodBase? caller)
    {
        if (exception is null) return;
        try
        {
            DiagnosticLogStore.Write(DiagnosticSanitizer.Create(DiagnosticKind.Error, caller!, exception));
        }
        catch
        {
            // Diagnostics must observe the product without changing it.
        }
    }
}
