/*
 * Lets a board change its window order around dialogs: lower it for a dialog, then restore
 * topmost, optionally together with its child windows.
 */
namespace ZalreLia.UI.Shared;

/// <summary>
/// 文字起こしボードが補助ウィンドウの表示順序を調整する操作を提供する。
/// </summary>
internal interface ITranscriptionBoardDialogHost
{
    void LowerForDialog();
    void RestoreTopmostAfterDialog();
    void RestoreTopmostWithChildWindows();
}
