/*
 * Wraps a managed message dialog, error or normal variant chosen by isError, and forwards Show,
 * Close, Closed and IsVisible to it, so this window itself is never the one shown.
 */
using System;
using System.Windows;

namespace ZalreLia.Controls
{
    public partial class CWarningMsg : CAnimationPopupWindowBase
    {
        private readonly ZalreLia.UI.Shared.AppDialogService.ManagedMessageDialog managedDialog;

        /// <summary>
        /// Handlers attach to the managed dialog, so they fire when that dialog closes, not this
        /// window.
        /// </summary>
        public event EventHandler? Closed
        {
            add { this.managedDialog.Closed += value; }
            remove { this.managedDialog.Closed -= value; }
        }

        /// <summary>
        /// 表示中かどうか
        /// </summary>
        public new bool IsVisible => this.managedDialog.IsVisible;

        public CWarningMsg(CWindowBase parent) : this(parent, false)
        {
        }

        public CWarningMsg(CWindowBase parent, bool isError) : base(parent, true)
        {
            InitializeComponent();
            this.ShowInTaskbar = false;
            this.managedDialog = isError
                ? ZalreLia.UI.Shared.AppDialogService.CreateManagedErrorDialog(parent)
                : ZalreLia.UI.Shared.AppDialogService.CreateManagedMessageDialog(parent);
        }

        /// <summary>
        /// 表示する
        /// </summary>
        public new void Show()
        {
            // The text is copied on every Show, so later edits to txtMessage only appear on the
            // next Show.
            this.managedDialog.MessageBlock.Text = this.txtMessage.Text;
            this.managedDialog.Show();
        }


        public new void Close()
        {
            this.managedDialog.Close();
        }
    }
}
