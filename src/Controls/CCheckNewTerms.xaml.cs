/*
 * Asks the user to accept new terms before continuing. The checkbox unlocks only after the terms
 * link is opened, and the primary button is enabled only while the box is checked. Any close other
 * than Primary is cancelled, and the handler instead closes the owning window, or shuts the
 * application down when no owner window is found. On acceptance the consent is recorded in the
 * settings, which are then saved.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Navigation;
using Wpf.Ui.Controls;
using ZalreLia.Contanst;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Policies;

namespace ZalreLia.Controls
{
    /// <summary>
    /// CCheckNewTerms.xaml の相互作用ロジック
    /// </summary>
    public partial class CCheckNewTerms : ContentDialog
    {
        /// <summary>
        /// Set on the first refused close, so repeated close attempts schedule the exit only once.
        /// </summary>
        private bool isExitRequested;

        /// <summary>
        /// CCheckNewTermsの初期化
        /// </summary>
        public CCheckNewTerms(ContentDialogHost dialogHost)
        {
            InitializeComponent();
            DialogHostEx = dialogHost;
            Closing += ContentDialog_Closing;
        }

        /// <summary>
        /// 新しい利用規約の同意確認画面を初期化して表示する。
        /// </summary>
        /// <returns>同意して続行した場合は true。</returns>
        public async Task<bool> ShowSettingAsync()
        {
            // Resets the gate on every showing: the box is unchecked and disabled, and the primary
            // button is off.
            CheckBoxTerms.IsChecked = false;
            CheckBoxTerms.IsEnabled = false;
            IsPrimaryButtonEnabled = false;
            if (await ShowAsync() != ContentDialogResult.Primary)
            {
                return false;
            }

            PolicyConsentService.Accept(
                AppContext.Settings,
                PolicyDocumentType.TermsCorporate,
                "ja-JP",
                "app",
                AppConfig.Version,
                AppContext.User.UserCode);
            AppContext.SaveSettings();
            return true;
        }

        private void ContentDialog_Closing(ContentDialog sender, ContentDialogClosingEventArgs args)
        {
            if (args.Result == ContentDialogResult.Primary)
            {
                return;
            }

            // The dialog itself stays open, and the exit happens through the owner window or the
            // application instead.
            args.Cancel = true;
            if (isExitRequested)
            {
                return;
            }

            isExitRequested = true;
            var owner = Window.GetWindow(DialogHostEx);
            // BeginInvoke defers the close, so the window closes after this Closing handler has
            // returned rather than from inside it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (owner != null)
                {
                    owner.Close();
                }
                else
                {
                    Application.Current.Shutdown();
                }
            }));
        }

        private void CheckBoxTerms_Click(object sender, RoutedEventArgs e)
        {
            IsPrimaryButtonEnabled = CheckBoxTerms.IsChecked.GetValueOrDefault();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("https://vendor.example/terms-p") { UseShellExecute = true });
                // The checkbox is enabled only if starting the browser did not throw.
                CheckBoxTerms.IsEnabled = true;
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
            e.Handled = true;
        }
    }
}
