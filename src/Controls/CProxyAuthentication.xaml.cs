/*
 * Shows a modal prompt for a proxy user name and password. ShowPrompt chooses a parent window,
 * fills in the given values, lowers the main board and blocks until OK or Cancel. Closing by any
 * route raises the primary board again. After it returns, callers read the trimmed user name and
 * the untrimmed password from the two properties.
 */
using System.Windows;
using ZalreLia.UI.Dialogs.Common;

namespace ZalreLia.Controls
{
    public partial class CProxyAuthentication : CPopupWindowBase
    {
        public string ProxyUserName => UserNameTextBox.Text?.Trim() ?? string.Empty;

        /// <summary>
        /// The password is not trimmed, so leading or trailing spaces are kept.
        /// </summary>
        public string ProxyPassword => PasswordInput.Password ?? string.Empty;

        public CProxyAuthentication() : base(true)
        {
            InitializeComponent();
            ShowInTaskbar = false;
        }

        public bool ShowPrompt(string userName, string password, Window? ownerWindow = null)
        {
            // A parent is chosen in this order: an owner that is a CWindowBase, then the main
            // window if it is visible, then the login window if it is visible.
            CWindowBase? dialogParent = null;
            if (ownerWindow is CWindowBase ownerCWindowBase)
            {
                dialogParent = ownerCWindowBase;
            }
            else if (MainWindow.Instance != null && MainWindow.Instance.IsVisible)
            {
                dialogParent = MainWindow.Instance;
            }
            else if (Login.Instance != null && Login.Instance.IsVisible)
            {
                dialogParent = Login.Instance;
            }

            if (dialogParent != null)
            {
                this.parent = dialogParent;
            }

            if (ownerWindow != null)
            {
                this.owner = ownerWindow;
            }

            // The prompt is centred on the screen only when there is neither a parent nor an owner
            // to place it against.
            if (dialogParent != null || ownerWindow != null)
            {
                SetWindowSizeAndPosition();
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            UserNameTextBox.Text = userName ?? string.Empty;
            PasswordInput.Password = password ?? string.Empty;

            // This is paired with the restore in Window_Closing. The OK, Cancel and close buttons
            // all end in Close, so that restore always runs.
            MainWindow.Instance?.LowerPrimaryBoardForDialog();

            UserNameTextBox.Focus();
            UserNameTextBox.SelectAll();

            // Returns true only when Ok_Click set DialogResult. Cancel or the close button gives
            // false.
            return ShowDialog() == true;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            MainWindow.Instance?.RestorePrimaryBoardTopmostAfterDialog();
        }
    }
}
