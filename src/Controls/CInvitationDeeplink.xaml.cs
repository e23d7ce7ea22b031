/*
 * Shows a dialog holding a link and, when the primary button is pressed, copies that link to the
 * clipboard instead of running the base button handling. ShowSettingAsync must be called first to
 * put the link into the text block, the only place the copy path reads it from. The copy starts on
 * a background task, but the clipboard write is sent back to the application dispatcher and
 * retried on clipboard errors. A popup then reports whether the copy succeeded.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.UI.Dialogs.Common;
using ZalreLia.UI.Shared;

namespace ZalreLia.Controls;

public partial class CInvitationDeeplink : FormContentDialog
{
    public CInvitationDeeplink(ContentDialogHost dialogHost)
    {
        DialogHostEx = dialogHost;
        InitializeComponent();
    }

    public async Task ShowSettingAsync(string url)
    {
        URLBoxInput.Text = url ?? string.Empty;
        await FormDialogPresenter.ShowAsync(this);
    }

    protected override void OnButtonClick(ContentDialogButton button)
    {
        if (button == ContentDialogButton.Primary)
        {
            _ = CopyUrlAsync();
            return;
        }

        base.OnButtonClick(button);
    }

    private async Task CopyUrlAsync()
    {
        var url = URLBoxInput.Text;
        if (string.IsNullOrEmpty(url))
        {
            return;
        }

        bool copied = await Task.Run(() => TryCopyTextToClipboard(url, retries: 5, delayMs: 80));
        PopupHelper.ShowMessage(
            copied ? Properties.Resources.URLCopiedToClipboard : Properties.Resources.ClipboardCopyFailed,
            Window.GetWindow(this));
    }

    private static bool TryCopyTextToClipboard(string text, int retries = 5, int delayMs = 80)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var action = new Action(() =>
        {
            DataObject dataObject = new();
            dataObject.SetData(DataFormats.UnicodeText, text);
            for (int attempt = 0; attempt < retries; attempt++)
            {
                try
                {
                    Clipboard.SetDataObject(dataObject, true);
                    break;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                    // With retries 5 and delayMs 80, up to four 80 ms sleeps happen, and the fifth
                    // failure is rethrown, then caught below and turned into false.
                    if (attempt == retries - 1)
                    {
                        throw;
                    }

                    Thread.Sleep(delayMs);
                }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                    if (attempt == retries - 1)
                    {
                        throw;
                    }

                    Thread.Sleep(delayMs);
                }
            }
        });

        try
        {
            // Clipboard calls are made on the application's dispatcher thread, so the action runs
            // directly when already on it and otherwise through a blocking Invoke.
            if (Application.Current.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Application.Current.Dispatcher.Invoke(action);
            }
            return true;
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            return false;
        }
    }

}
