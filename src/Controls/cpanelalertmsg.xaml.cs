/*
 * Window class whose Show posts the txtMessage text as a light snackbar attached to the stored
 * owner instead of opening this window; the base gets a null parent and the owner is kept
 * separately.
 */
using System;
using System.Windows;

namespace ZalreLia.Controls
{
    public partial class CPanelAlertMsg : CPopupWindowBase, IDisposable
    {
        private readonly Window messageOwner;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="window">親ウィンドウ</param>
        /// <param name="isTopmost">最前面表示</param>
        public CPanelAlertMsg(CWindowBase window, bool isTopmost) : base(null, isTopmost)
        {
            InitializeComponent();
            this.messageOwner = window;
            this.ShowInTaskbar = false;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        public void Show()
        {
            ZalreLia.UI.Shared.AppSnackbarService.Show(this.txtMessage.Text, this.messageOwner, Wpf.Ui.Controls.ControlAppearance.Light);
        }

        /// <summary>
        /// Hides the base ShowDialog with new, so it only applies through a CPanelAlertMsg-typed
        /// reference; it always returns true.
        /// </summary>
        public new bool? ShowDialog()
        {
            this.Show();
            return true;
        }
    }
}
