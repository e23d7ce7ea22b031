/*
 * Shows the What's New card for the running release and records that it was shown, one receipt
 * per release under %LOCALAPPDATA%\ObnoZa\WhatsNew.
 */
using System.Windows;
using ZalreLia.Contanst;
using ZalreLia.Infrastructure.Storage;

namespace ZalreLia.UI.Shared;

internal static class WhatsNewService
{
    private static readonly WhatsNewSeenStore SeenStore = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObnoZa", "WhatsNew"));

    internal static async void Show(Window? owner)
    {
        string release = AppConfig.Version;
        await AppDialogService.ShowMessageAsync(string.Format(WhatsNewText.Body, release), owner, title: WhatsNewText.Title);
        SeenStore.MarkSeen(release);
    }
}
