/*
 * Edits the manual proxy part of the recording settings. The form is filled from
 * AppContext.Settings.RecordingSetting, and the two toggles decide which inputs are enabled. On
 * submit, the values go through ProxyManager, the settings are saved and session credentials are
 * applied. initCompleted is shared between loading and the user-name handler, so that filling the
 * form is not treated as user typing.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using ZalreLia.Contanst;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Network.Proxy;
using ZalreLia.UI.Dialogs.Common;
using ZalreLia.Properties;

namespace ZalreLia.Controls
{
    public partial class CManualProxySettings : AsyncFormContentDialog
    {
        /// <summary>
        /// False while LoadProxySettings writes into the controls; UserChanged ignores text changes
        /// until it becomes true.
        /// </summary>
        private bool initCompleted;

        public CManualProxySettings(ContentDialogHost dialogHost) : base(dialogHost)
        {
            InitializeComponent();
        }

        public async Task<bool> ShowSettingAsync()
        {
            // Reloads from settings on every show, so values left in the form after Cancel are
            // replaced by the saved ones.
            LoadProxySettings();
            Error.Visibility = Visibility.Hidden;
            // True only when the dialog closed with the primary (Save) result.
            return await ShowAsync() == ContentDialogResult.Primary;
        }

        /// <summary>
        /// An ArgumentException from saving is treated as bad input and shown inline. Any other
        /// exception becomes a general notification. Both are logged and return false.
        /// </summary>
        protected override Task<bool> SubmitAsync()
        {
            Error.Visibility = Visibility.Hidden;
            try
            {
                SaveProxySettings();
                return Task.FromResult(true);
            }
            catch (ArgumentException ex)
            {
                ClsLog.Error(ex);
                ShowError(Properties.Resources.InvalidProxyFormat);
                return Task.FromResult(false);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                ShowNotification(MessageDefault.CommonMessage);
                return Task.FromResult(false);
            }
        }

        protected override void ShowUnexpectedError()
        {
            ShowNotification(MessageDefault.CommonMessage);
        }

        private void LoadProxySettings()
        {
            // Assigning User.Text below raises UserChanged. Without this guard, a stored user name
            // could switch off the default-credentials toggle left over from the previous show.
            initCompleted = false;
            var setting = AppContext.Settings.RecordingSetting;
            ManualProxyEnable.IsChecked = setting.IsProxyEnable;
            Host.Text = setting.ProxyHost ?? string.Empty;
            Port.Text = setting.ProxyPort ?? string.Empty;
            User.Text = setting.ProxyUser ?? string.Empty;
            Password.Text = setting.ProxyPassword ?? string.Empty;
            UseDefaultCredentialsForManualProxy.IsChecked = setting.IsUseDefaultCredentialsForManualProxy;
            initCompleted = true;
            // Runs after the guard is lifted, so the enabled state matches the loaded toggles.
            UpdateManualProxyInputState();
            ZalreLia.UI.Shared.ProxyPasswordDecryptionWarning.ShowIfNeeded(setting);
        }

        /// <summary>
        /// With the proxy off, every input is disabled. With the proxy on and default credentials
        /// chosen, host, port and the toggle are enabled but user and password stay disabled.
        /// </summary>
        private void UpdateManualProxyInputState()
        {
            bool proxyEnabled = ManualProxyEnable.IsChecked ?? false;
            bool useDefaultCredentials = UseDefaultCredentialsForManualProxy.IsChecked ?? false;

            Host.IsEnabled = proxyEnabled;
            Port.IsEnabled = proxyEnabled;
            UseDefaultCredentialsForManualProxy.IsEnabled = proxyEnabled;
            User.IsEnabled = proxyEnabled && !useDefaultCredentials;
            Password.IsEnabled = proxyEnabled && !useDefaultCredentials;
        }

        private void ManualProxyEnableClick(object sender, RoutedEventArgs e)
        {
            UpdateManualProxyInputState();
        }

        private void UseDefaultCredentialsForManualProxyClick(object sender, RoutedEventArgs e)
        {
            UpdateManualProxyInputState();
        }

        private void UserChanged(object sender, TextChangedEventArgs e)
        {
            if (!initCompleted)
            {
                return;
            }

            // Typing a non-blank user name while default credentials are on switches that toggle
            // off, so the typed credentials are used. Whitespace-only text leaves it on.
            if ((UseDefaultCredentialsForManualProxy.IsChecked ?? false) &&
                !string.IsNullOrWhiteSpace(User.Text))
            {
                UseDefaultCredentialsForManualProxy.IsChecked = false;
            }

            UpdateManualProxyInputState();
        }

        /// <summary>
        /// If UpdateManualProxySettings throws, nothing is saved and no session credentials are
        /// applied.
        /// </summary>
        private void SaveProxySettings()
        {
            ProxyManager.UpdateManualProxySettings(
                AppContext.Settings.RecordingSetting,
                ManualProxyEnable.IsChecked ?? false,
                Host.Text,
                Port.Text,
                User.Text,
                Password.Text,
                UseDefaultCredentialsForManualProxy.IsChecked ?? false);

            AppContext.SaveSettings();

            ProxyManager.ApplyManualProxySessionCredentials(
                ManualProxyEnable.IsChecked ?? false,
                UseDefaultCredentialsForManualProxy.IsChecked ?? false,
                User.Text,
                Password.Text);
        }

        private void ShowError(string message)
        {
            Error.Text = message;
            Error.Visibility = Visibility.Visible;
        }
    }
}
