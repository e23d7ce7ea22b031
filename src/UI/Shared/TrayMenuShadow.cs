/*
 * The tray menu is clipped to a rounded region, which also removes the system drop shadow, so
 * Attach gives it its own: while the menu is open, a click-through, non-activating dark window
 * with the same rounded outline sits a few pixels below and to the right of it, just under it in
 * the z-order.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace ZalreLia.UI.Shared;

internal static class TrayMenuShadow
{
    private const int ShadowOffset = 3;

    public static void Attach(ContextMenuStrip menu)
    {
        ShadowForm? shadow = null;
        menu.Opened += (_, _) =>
        {
            shadow ??= new ShadowForm();
            var bounds = menu.Bounds;
            bounds.Offset(ShadowOffset, ShadowOffset);
            shadow.Bounds = bounds;
            using (var path = new GraphicsPath())
            {
                path.AddArc(0, 0, 16, 16, 180, 90);
                path.AddArc(bounds.Width - 17, 0, 16, 16, 270, 90);
                path.AddArc(bounds.Width - 17, bounds.Height - 17, 16, 16, 0, 90);
                path.AddArc(0, bounds.Height - 17, 16, 16, 90, 90);
                path.CloseFigure();
                shadow.Region?.Dispose();
                shadow.Region = new Region(path);
            }
            shadow.Show();
            SetWindowPos(shadow.Handle, menu.Handle, bounds.X, bounds.Y, bounds.Width, bounds.Height, SwpNoActivate);
        };
        menu.Closed += (_, _) => shadow?.Hide();
        menu.Disposed += (_, _) => shadow?.Dispose();
    }

    private const uint SwpNoActivate = 0x0010;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    private sealed class ShadowForm : Form
    {
        public ShadowForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.Black;
            Opacity = 0.18;
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var parameters = base.CreateParams;
                // WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT | WS_EX_TOPMOST | WS_EX_NOACTIVATE
                parameters.ExStyle |= 0x80 | 0x20 | 0x8 | 0x08000000;
                return parameters;
            }
        }
    }
}
