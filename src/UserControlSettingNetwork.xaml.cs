/*
 * Proxy settings panel: LoadFromSettings fills the controls from the recording settings. Each
 * later edit writes them back through ProxyManager, requests a save and applies the session proxy
 * credentials. _isInitialized is false until LoadFromSettings has finished, and every save path
 * checks it, so nothing is written before the controls hold the saved values.
 * UpdateManualProxyInputState keeps the inputs consistent. Host, port and the default-credentials
 * toggle can be edited only while the proxy is on, and user and password only while default
 * credentials are also off.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Network.Proxy;

namespace ZalreLia
{
    public partial class UserControlSettingNetwork : UserControl
    {
        private bool _isInitialized;

        public UserControlSettingNetwork()
        {
            InitializeComponent();
        }

        /// <summary>
        /// isAvailable only sets visibility; the values are loaded either way.
        /// </summary>
        public void LoadFromSettings(bool isAvailable)
        {
            _isInitialized = false;
            Visibility = isAvailable ? Visibility.Visible : Visibility.Collapsed;
            Host.Text = AppContext.Settings.RecordingSetting.ProxyHost;
            Port.Text = AppContext.Settings.RecordingSetting.ProxyPort;
            User.Text = AppContext.Settings.RecordingSetting.ProxyUser;
            Password.Text = AppContext.Settings.RecordingSetting.ProxyPassword;
            UseDefaultCredentialsForManualProxy.IsChecked = AppContext.Settings.RecordingSetting.IsUseDefaultCredentialsForManualProxy;
            ProxyEnable.IsChecked = AppContext.Settings.RecordingSetting.IsProxyEnable;
            UpdateManualProxyInputState();
            _isInitialized = true;
        }

        /// <summary>
        /// deferSave true calls RequestSaveSettings instead of SaveSettings, and the field handlers
        /// always pass true; session credentials are applied after the settings are updated, using
        /// the same control values.
        /// </summary>
        public void SaveProxySetting(bool deferSave = false)
        {
            if (!_isInitialized)
                return;

            ProxyManager.UpdateManualProxySettings(
                AppContext.Settings.RecordingSetting,
                ProxyEnable.IsChecked == true,
                Host.Text,
                Port.Text,
                User.Text,
                Password.Text,
                UseDefaultCredentialsForManualProxy.IsChecked == true);

            if (deferSave)
                AppContext.RequestSaveSettings();
            else
                AppContext.SaveSettings();

            ApplyManualProxySessionAuth();
        }

        public void ApplyManualProxySessionAuth()
        {
            // Uses the current control values, not the saved settings, so the session matches what
            // is on screen.
            ProxyManager.ApplyManualProxySessionCredentials(
                ProxyEnable.IsChecked == true,
                UseDefaultCredentialsForManualProxy.IsChecked == true,
                User.Text,
                Password.Text);
        }

        private void UpdateManualProxyInputState()
        {
            var isProxyEnabled = ProxyEnable.IsChecked == true;
            var useDefaultCredentials = UseDefaultCredentialsForManualProxy.IsChecked == true;

            Host.IsEnabled = isProxyEnabled;
            Port.IsEnabled = isProxyEnabled;
            UseDefaultCredentialsForManualProxy.IsEnabled = isProxyEnabled;

            // Example: with the proxy on and default credentials on, host and port stay editable
            // while user and password are disabled.
            var canEditManualCredentials = isProxyEnabled && !useDefaultCredentials;
            User.IsEnabled = canEditManualCredentials;
            Password.IsEnabled = canEditManualCredentials;
        }

        private void HostChanged(object sender, System.EventArgs e)
        {
            SaveWhenInitialized();
        }

        private void PortChanged(object sender, System.EventArgs e)
        {
            SaveWhenInitialized();
        }

        private void PasswordChanged(object sender, System.EventArgs e)
        {
            SaveWhenInitialized();
        }
        
        private void UserChanged(object sender, System.EventArgs e)
        {
            // Entering a user name while default credentials are on turns that toggle off, because
            // the two are exclusive; a blank or whitespace name leaves the toggle unchanged.
            if (UseDefaultCredentialsForManualProxy.IsChecked == true
                && !string.IsNullOrWhiteSpace(User.Text))
            {
                UseDefaultCredentialsForManualProxy.IsChecked = false;
            }

            UpdateManualProxyInputState();
            SaveWhenInitialized();
        }

        private void UseDefaultCredentialsForManualProxyClick(object sender, RoutedEventArgs e)
        {
            // Turning default credentials on clears user and password, so manual credentials are
            // not saved alongside them.
            if (UseDefaultCredentialsForManualProxy.IsChecked == true)
            {
                User.Text = string.Empty;
                Password.Text = string.Empty;
            }

            UpdateManualProxyInputState();
            SaveWhenInitialized();
        }

        private void ProxyEnableClick(object sender, RoutedEventArgs e)
        {
            UpdateManualProxyInputState();
            SaveWhenInitialized();
        }

        /// <summary>
        /// Shared by all field handlers; it does nothing until loading has finished and always uses
        /// the deferred save.
        /// </summary>
        private void SaveWhenInitialized()
        {
            if (_isInitialized)
                SaveProxySetting(true);
        }
    }
}
