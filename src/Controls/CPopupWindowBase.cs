/*
 * Base of the app's own popup windows: a borderless window kept out of the taskbar and placed
 * against the window it belongs to, either parent (a CWindowBase) or owner; a popup that gives
 * itself no size is sized to its content. SetWindowSizeAndPosition centres it on that window,
 * SetWindowSizeAndPositionNoParent puts it at the given screen bounds, CloseOnDeactivated closes a
 * popup that lost activation, and DialogHeaderMouseLeftButtonDown, wired from each popup's header,
 * drags the window.
 */
using System.Windows;
using System.Windows.Input;

namespace ZalreLia.Controls
{
    public class CPopupWindowBase : Window
    {
        /// <summary>
        /// The window this popup belongs to; subclasses and callers may replace it before
        /// SetWindowSizeAndPosition runs.
        /// </summary>
        public CWindowBase? parent;

        /// <summary>
        /// An explicit placement window; it wins over parent when both are set.
        /// </summary>
        public Window? owner;

        public CPopupWindowBase(bool isTopmost) : this(null, null, isTopmost)
        {
        }

        public CPopupWindowBase(CWindowBase? parent, bool isTopmost) : this(parent, null, isTopmost)
        {
        }

        public CPopupWindowBase(CWindowBase? parent, Window? owner, bool isTopmost)
        {
            this.parent = parent;
            this.owner = owner;
            Topmost = isTopmost;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        /// <summary>
        /// A popup whose page or code gives it no width or height is sized to its content in that
        /// direction; a size it sets itself is kept.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            if (SizeToContent == SizeToContent.Manual)
            {
                SizeToContent = double.IsNaN(Width)
                    ? (double.IsNaN(Height) ? SizeToContent.WidthAndHeight : SizeToContent.Width)
                    : (double.IsNaN(Height) ? SizeToContent.Height : SizeToContent.Manual);
            }
            base.OnSourceInitialized(e);
        }

        /// <summary>
        /// Centres the popup on owner, else on parent; with neither it opens in the middle of the
        /// screen. Before the first layout the popup has no size yet, so it is centred again once
        /// its size is known.
        /// </summary>
        public void SetWindowSizeAndPosition()
        {
            Window? anchor = owner ?? parent;
            if (anchor is null)
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return;
            }

            WindowStartupLocation = WindowStartupLocation.Manual;
            CenterOn(anchor);
            if (!IsLoaded)
            {
                SizeChangedEventHandler? handler = null;
                handler = (_, _) =>
                {
                    SizeChanged -= handler;
                    CenterOn(anchor);
                };
                SizeChanged += handler;
            }
        }

        /// <summary>
        /// Places the popup at fixed screen bounds, for popups that compute their own spot.
        /// </summary>
        public void SetWindowSizeAndPositionNoParent(double top, double left, double width, double height)
        {
            SizeToContent = SizeToContent.Manual;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Top = top;
            Left = left;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Closes a light-dismiss popup once the user has clicked elsewhere.
        /// </summary>
        protected void CloseOnDeactivated()
        {
            Close();
        }

        /// <summary>
        /// Lets the popup's header drag the borderless window.
        /// </summary>
        protected void DialogHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CenterOn(Window anchor)
        {
            double anchorLeft = anchor is CWindowBase windowBase ? windowBase.RealLeft : anchor.Left;
            double anchorTop = anchor is CWindowBase windowBaseTop ? windowBaseTop.RealTop : anchor.Top;
            double width = ActualWidth > 0 ? ActualWidth : (double.IsNaN(Width) ? 0 : Width);
            double height = ActualHeight > 0 ? ActualHeight : (double.IsNaN(Height) ? 0 : Height);
            Left = anchorLeft + (anchor.ActualWidth - width) / 2;
            Top = anchorTop + (anchor.ActualHeight - height) / 2;
        }
    }
}
