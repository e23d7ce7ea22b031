/*
 * Delivers short alert messages as snackbar notifications instead of as a window of their own.
 * Show and ShowDialog are hidden with new, so they only work through a CAlertMsg reference. Both
 * send just the message text, together with the owning window, to AppSnackbarService.
 */
using Wpf.Ui.Controls;
using System.Windows.Automation;
using System.Windows.Controls;
using ZalreLia.Properties;
using ZalreLia.UI.Dialogs.Common;
using ZalreLia.UI.Shared;

namespace ZalreLia.Controls
{
    public partial class CAlertMsg : CPopupWindowBase, IDisposable
    {
        private readonly System.Windows.Window messageOwner;

        public CAlertMsg(CWindowBase window, bool isTopmost = false) : base(window, isTopmost)
        {
            InitializeComponent();
            messageOwner = window;
            this.ShowInTaskbar = false;
            this.Topmost = isTopmost;
        }

        public CAlertMsg(CWindowBase window, System.Windows.Window owner, bool isTopmost = false) : base(window, owner, isTopmost)
        {
            InitializeComponent();
            // A null owner falls back to the parent window, so the snackbar always has a window to
            // attach to.
            messageOwner = owner ?? window;
            this.ShowInTaskbar = false;
            this.Topmost = isTopmost;
        }

        public void Dispose() => GC.SuppressFinalize(this);
        
        public new void Show() =>
            AppSnackbarService.Show(txtMessage.Text, messageOwner);
        
        /// <summary>
        /// Returns true at once without blocking. No modal window is ever opened.
        /// </summary>
        new public bool? ShowDialog()
        {
            Show();
            return true;
        }
    }
}
