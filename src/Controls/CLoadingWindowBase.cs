/*
 * Base of the loading windows: a borderless, see-through window that SetWindowSizeAndPosition lays
 * over its parent window, so the parent shows dimmed behind the loading content and takes no input
 * while it is up. Without a parent it opens sized to its content in the middle of the screen.
 */
using System.Windows;
using System.Windows.Media;

namespace ZalreLia.Controls
{
    public class CLoadingWindowBase : Window
    {
        /// <summary>
        /// The window the loading overlay covers; CLoading swaps it while hidden.
        /// </summary>
        public CWindowBase? parent;

        public CLoadingWindowBase(bool isTopmost) : this(null, isTopmost)
        {
        }

        public CLoadingWindowBase(CWindowBase? window, bool isTopmost)
        {
            parent = window;
            Topmost = isTopmost;
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromArgb(0x40, 0x00, 0x00, 0x00));
        }

        /// <summary>
        /// Covers the parent's current bounds; a maximized parent is read from 0,0 through
        /// RealLeft and RealTop.
        /// </summary>
        public void SetWindowSizeAndPosition()
        {
            if (parent is null)
            {
                SizeToContent = SizeToContent.WidthAndHeight;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                return;
            }

            SizeToContent = SizeToContent.Manual;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = parent.RealLeft;
            Top = parent.RealTop;
            Width = parent.ActualWidth;
            Height = parent.ActualHeight;
        }
    }
}
