/*
 * Trial-expiry window whose constructor subscribes to the CLOSE_DIALOG message, and on any such
 * message sets DialogResult false and closes itself.
 */
using System.Windows;

namespace ZalreLia;

/// <summary>
/// ActivationRegisterWindow.xaml の相互作用ロジック
/// </summary>
public partial class ActivationRegisterWindow : Window
{
    public ActivationRegisterWindow()
    {
        InitializeComponent();

        Title = "試用終了 - 登録が必要です";

        Messenger.Instance.Register<string>(Messenger.LayoutMessages.CLOSE_DIALOG, msg =>
        {
            DialogResult = false;
            Close();
        });
    }
}
