/*
 * What happens when the AI quota refuses a request: the automatic summaries are switched off in
 * the recording setting (so the board stops collecting text for them, and the settings screens
 * follow through the setting's change notice) and the quota message is shown over the window.
 */
using System.Windows;

namespace ZalreLia.UI.Shared;

internal static class AiUsageLimitUi
{
    public static void ShowLimitReachedAndDisableSummarization(Window owner, string message)
    {
        AppContext.Settings.RecordingSetting.IsChatGPTSummarize = false;
        PopupHelper.ShowMessage(message, owner);
    }
}
