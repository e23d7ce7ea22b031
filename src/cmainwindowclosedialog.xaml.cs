/*
 * Shows the close choice as a dialog: ShowSettingAsync returns true only for the primary button,
 * and the caller then reads ExitApplication and ShouldRemember from the radio buttons and the
 * check box.
 */
using System.Threading.Tasks;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace ZalreLia;

public  partial class  CMainWindowCloseDialog : ContentDialog
{
    public CMainWindowCloseDialog(ContentDialogHost dialogHost)
    {
        InitializeComponent();
        DialogHostEx = dialogHost;
    }

    public bool ExitApplication => ExitOption.IsChecked == true;
    public bool ShouldRemember => RememberChoice.IsChecked == true;

    public async Task<bool> ShowSettingAsync()
    {
        return await ShowAsync() == ContentDialogResult.Primary;
    }
}
