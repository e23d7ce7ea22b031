/*
 * Builds chrome-less, transparent popup windows centred on their owner and clamped to the work
 * area, styles their border surface and draggable header from app resources, and shows them
 * modally. Show lowers every loaded always-on-top window, the owner included, through TopmostScope
 * and makes the dialog itself topmost. It can also attach OutsideDismissScope, which closes the
 * dialog on a click outside it or when it loses activation. Both scopes are undone when the using
 * blocks exit after ShowDialog returns, and the outside scope is released before the topmost flags
 * are restored.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using ZalreLia.Controls;

namespace ZalreLia.UI.Dialogs.RecordingSettings;

internal static class MixerDialogPresentation
{
    /// <summary>
    /// A size is only ever shrunk to fit: asking for a height of 580 on a 540-tall work area gives
    /// 540, while a smaller request is kept as given.
    /// </summary>
    internal static CPopupWindowBase Create(string title, FrameworkElement content, double width, double height)
        => new(false)
        {
            Title = title,
            Content = content,
            Width = Math.Min(width, SystemParameters.WorkArea.Width),
            Height = Math.Min(height, SystemParameters.WorkArea.Height),
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FontFamily = new FontFamily("YuGothic"),
            UseLayoutRounding = true
        };

    /// <summary>
    /// Background, border brush and corner radius are resource references, so they follow theme
    /// changes at run time; only the thickness is fixed.
    /// </summary>
    internal static void Surface(Border surface)
    {
        surface.SetResourceReference(Border.BackgroundProperty, "AppSurfaceBrush");
        surface.SetResourceReference(Border.BorderBrushProperty, "AppBorderBrush");
        surface.SetResourceReference(Border.CornerRadiusProperty, "AppDialogCornerRadius");
        surface.BorderThickness = new(1);
    }

    /// <summary>
    /// Title and close button share the grid's single cell, and their styles position them. The
    /// caller must wire close.Click, since nothing here closes the window.
    /// </summary>
    internal static Grid Header(string title, out Button close)
    {
        var header = new Grid { Background = Brushes.Transparent };
        var headerRow = new RowDefinition();
        headerRow.SetResourceReference(RowDefinition.HeightProperty, "AppDialogHeaderHeight");
        header.RowDefinitions.Add(headerRow);
        var text = new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis };
        text.SetResourceReference(FrameworkElement.StyleProperty, "AppDialogTitleStyle");
        header.Children.Add(text);
        var icon = new PackIcon { Kind = PackIconKind.WindowClose };
        icon.SetResourceReference(FrameworkElement.StyleProperty, "AppDialogCloseIcon");
        close = new() { Content = icon, ToolTip = "閉じる" };
        close.SetResourceReference(FrameworkElement.StyleProperty, "AppDialogCloseButton");
        header.Children.Add(close);
        System.Windows.Automation.AutomationProperties.SetName(close, "閉じる");
        header.MouseLeftButtonDown += (_, args) =>
        {
            // DragMove throws unless the left button is down, so the state is checked first; a
            // press anywhere on the header that the button doesn't take drags the window.
            if (args.LeftButton == MouseButtonState.Pressed) Window.GetWindow(header)?.DragMove();
        };
        return header;
    }

    internal static IDisposable LowerForModal(Window? owner)
    {
        // Only loaded windows are collected, and with no Application.Current the list is empty.
        // The owner is appended even if it is already listed, because TopmostScope removes
        // duplicates.
        var windows = Application.Current?.Windows.Cast<Window>().Where(window => window.IsLoaded) ?? [];
        return SuspendTopmost(owner is null ? windows : windows.Append(owner));
    }

    internal static IDisposable SuspendTopmost(IEnumerable<Window> windows)
        => new TopmostScope(windows);

    internal static bool? Show(Window dialog, Window? owner, bool dismissOnOutsideClick = false)
    {
        if (owner?.IsLoaded == true) dialog.Owner = owner;
        // Other windows are lowered before the dialog becomes topmost, so while it is open it is
        // the only topmost window.
        using (LowerForModal(owner))
        {
            dialog.Topmost = true;
            // A null value in a using declaration is allowed and simply not disposed, so without
            // dismissal no outside handling is attached.
            using var outside = dismissOnOutsideClick ? new OutsideDismissScope(dialog) : null;
            return dialog.ShowDialog();
        }
    }

    /// <summary>
    /// While the pointer is outside the dialog, the scope captures the mouse to the dialog in
    /// subtree mode, so a press elsewhere raises PreviewMouseDownOutsideCapturedElement. Moving
    /// back inside releases capture so controls get normal input. Close requests are queued at
    /// Input priority, and only one can be pending at a time.
    /// </summary>
    private sealed class OutsideDismissScope : IDisposable
    {
        private readonly Window dialog;
        private System.Windows.Threading.DispatcherOperation? capturePending;
        private System.Windows.Threading.DispatcherOperation? closePending;
        /// <summary>
        /// closing is set by the Closing event and stops any further capture or close request once
        /// a close is under way.
        /// </summary>
        private bool disposed, closing;

        internal OutsideDismissScope(Window dialog)
        {
            this.dialog = dialog;
            dialog.Loaded += OnLoaded;
            dialog.Activated += OnActivated;
            dialog.MouseLeave += OnLeave;
            dialog.PreviewMouseMove += OnMove;
            dialog.LostMouseCapture += OnLostCapture;
            dialog.Deactivated += OnDeactivated;
            dialog.Closing += OnClosing;
            dialog.Closed += OnClosed;
            Mouse.AddPreviewMouseDownOutsideCapturedElementHandler(dialog, OnOutsideDown);
        }

        private bool Inside(Point point)
            => new Rect(0, 0, dialog.ActualWidth, dialog.ActualHeight).Contains(point);

        private void CaptureOutside()
        {
            // The scope never takes capture away from another element, and it acts only while the
            // dialog is visible and active.
            if (disposed || closing || !dialog.IsVisible || !dialog.IsActive || Mouse.Captured is not null) return;
            if (!Inside(Mouse.GetPosition(dialog))) Mouse.Capture(dialog, CaptureMode.SubTree);
        }

        private void OnLoaded(object sender, RoutedEventArgs args) => CaptureOutside();
        private void OnActivated(object? sender, EventArgs args) => CaptureOutside();
        private void OnLeave(object sender, MouseEventArgs args) => CaptureOutside();
        private void OnMove(object sender, MouseEventArgs args)
        {
            // Releasing capture raises LostMouseCapture, which queues a recapture; that recapture
            // does nothing because the pointer is now inside.
            if (ReferenceEquals(Mouse.Captured, dialog) && Inside(args.GetPosition(dialog))) dialog.ReleaseMouseCapture();
        }
        private void OnLostCapture(object sender, MouseEventArgs args)
        {
            // The recapture is deferred until the capture change has finished, and at most one is
            // queued; if a child then holds capture, CaptureOutside skips.
            if (disposed || closing || capturePending?.Status is System.Windows.Threading.DispatcherOperationStatus.Pending) return;
            capturePending = dialog.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new Action(() => { capturePending = null; CaptureOutside(); }));
        }
        private void OnOutsideDown(object sender, MouseButtonEventArgs args)
        {
            // A press inside the dialog's client rectangle passes through untouched; an outside
            // press is marked handled so nothing else on the route acts on it.
            if (Inside(args.GetPosition(dialog))) return;
            args.Handled = true;
            RequestClose();
        }
        private void OnDeactivated(object? sender, EventArgs args) => RequestClose();

        private void RequestClose()
        {
            if (disposed || closing || closePending?.Status is System.Windows.Threading.DispatcherOperationStatus.Pending) return;
            closePending = dialog.Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                new Action(() =>
                {
                    closePending = null;
                    // The state is checked again when the queued call runs, because the dialog may
                    // have closed or the scope been disposed after it was queued.
                    if (!disposed && !closing && dialog.IsVisible) dialog.Close();
                }));
        }

        private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs args) => closing = true;
        /// <summary>
        /// Disposing on Closed detaches the handlers before Show's using block disposes the scope
        /// again; the disposed flag makes that second call a no-op.
        /// </summary>
        private void OnClosed(object? sender, EventArgs args) => Dispose();

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            capturePending?.Abort();
            closePending?.Abort();
            dialog.Loaded -= OnLoaded;
            dialog.Activated -= OnActivated;
            dialog.MouseLeave -= OnLeave;
            dialog.PreviewMouseMove -= OnMove;
            dialog.LostMouseCapture -= OnLostCapture;
            dialog.Deactivated -= OnDeactivated;
            dialog.Closing -= OnClosing;
            dialog.Closed -= OnClosed;
            Mouse.RemovePreviewMouseDownOutsideCapturedElementHandler(dialog, OnOutsideDown);
            if (ReferenceEquals(Mouse.Captured, dialog)) dialog.ReleaseMouseCapture();
        }
    }

    /// <summary>
    /// Remembers exactly which windows were topmost and restores the flag only on those.
    /// </summary>
    private sealed class TopmostScope : IDisposable
    {
        private readonly Window[] lowered;
        private bool disposed;

        internal TopmostScope(IEnumerable<Window> windows)
        {
            // The list is built before any flag changes; null and non-topmost windows are dropped,
            // and Distinct removes the appended owner if it was already listed.
            lowered = [.. windows.Where(window => window is not null && window.Topmost).Distinct()];
            try
            {
                foreach (var window in lowered) window.Topmost = false;
            }
            catch
            {
                // If lowering fails partway, every recorded window is set back to topmost before
                // the error is rethrown.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            foreach (var window in lowered)
            {
                // Windows whose dispatcher is shutting down are skipped, and an
                // InvalidOperationException on one window does not stop the others from being
                // restored.
                if (window.Dispatcher.HasShutdownStarted) continue;
                try { window.Topmost = true; }
                catch (InvalidOperationException) { }
            }
        }
    }
}
