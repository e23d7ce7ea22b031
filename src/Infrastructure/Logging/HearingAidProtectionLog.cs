/*
 * Write discards its arguments. WriteException records an exception as an AudioProtectionFailure
 * in the Audio area, attributed to its caller, and swallows any logging failure; phase and context
 * are not recorded.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ZalreLia.Infrastructure.Logging;

internal static class HearingAidProtectionLog
{
    public static void Write(string phase, string message)
    {
    }

    /// <summary>
    /// NoInlining keeps StackFrame(1) pointing at the caller.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void WriteException(string phase, Exception ex, string context)
    {
        if (ex is null) return;
        try
        {
            DiagnosticLogStore.Write(DiagnosticSanitizer.Create(
                DiagnosticKind.AudioProtectionFailure, new StackFrame(1).GetMethod()!, ex, DiagnosticArea.Audio));
        }
        catch
        {
        }
    }
}
