/*
 * Hands the message text, plus the header when it is not blank, to the shared async message dialog
 * with a close label, instead of showing this window. The two constructors differ in what the base
 * receives and which window the dialog attaches to.
 */
using System;
using System.Windows;

namespace ZalreLia.Controls
{
    public partial class CPopupMsg : CPopupWindowBase, IDisposable
    {
        private readonly Window messageOwner;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="window">親ウィンドウ</param>
        /// <param name="isTopmost">最前面表示</param>
        public CPopupMsg(CWindowBase window, bool isTopmost = false) : base(null, isTopmost)
        {
            InitializeComponent();
            this.messageOwner = window;
            this.ShowInTaskbar = false;
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="window">親ウィンドウ</param>
        /// <param name="owner">オーナー</param>
        /// <param name="isTopmost">最前面表示</param>
        public CPopupMsg(CWindowBase window, Window owner, bool isTopmost) : base(window, owner, isTopmost)
        {
            InitializeComponent();
            // An explicit owner wins, and the parent window is used when owner is null.
            this.messageOwner = owner ?? window;
            this.ShowInTaskbar = false;
        }

        public void Dispose()
        {
            GC.SuppressFinalize(this);
            return;
        }

        public void Show()
        {
            // The async call is not awaited, so Show returns before the user closes the message; a
            // blank or whitespace header is passed as null.
            ZalreLia.UI.Shared.AppDialogService.ShowMessageAsync(this.txtMessage.Text, this.messageOwner, Properties.Resources.DoClose, string.IsNullOrWhiteSpace(this.txtHeader.Text) ? null : this.txtHeader.Text, true);
        }

        /// <summary>
        /// Returns true whatever the user does, since Show does not wait for a result.
        /// </summary>
        public new bool? ShowDialog()
        {
            this.Show();
            return true;
        }
    }
}
