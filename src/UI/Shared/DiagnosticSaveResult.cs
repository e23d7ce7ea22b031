/*
 * Reports the result of saving diagnostics: saved, canceled, empty, failed, or busy.
 */
namespace ZalreLia.UI.Shared;

internal enum DiagnosticSaveResult
{
    Saved,
    Canceled,
    Empty,
    Failed,
    Busy
}
