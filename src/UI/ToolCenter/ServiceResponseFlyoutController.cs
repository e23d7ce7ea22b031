/*
 * Shows and hides a pop-out panel beside a sidebar in one of two modes: a hover preview that
 * closes shortly after the pointer leaves both the anchor and the panel, or a pinned panel that
 * stays until it is closed explicitly. The constructor subscribes to events on the anchor, panel,
 * sidebar, host and owner window, and Dispose removes exactly the same set, so the two must change
 * together. Opening calls the refresh callback before the panel becomes visible, then positions
 * it. Every close path goes through Close, which clears the pinned state and the highlight.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZalreLia.UI.ToolCenter;

internal sealed class ServiceResponseFlyoutController : IDisposable {
    private readonly FrameworkElement host, anchor;
    private FrameworkElement? fallbackAnchor;
    private readonly FrameworkElement sidebar;
    private readonly Border panel;
    private readonly Window owner;
    private readonly Action refresh;
    private readonly bool previewOnHover;
    private readonly DispatcherTimer hide;
    private bool keepOpen, hoverSuspended;
    private Border? pinnedHighlight;
    /// <summary>
    /// Uses the anchor while it is visible. When it is hidden, the fallback anchor is used if one
    /// is set; otherwise the hidden anchor is still used.
    /// </summary>
    private FrameworkElement? ActiveAnchor => anchor.IsVisible ? anchor : fallbackAnchor ?? anchor;
    internal event EventHandler? Closed;
    internal void SetFallbackAnchor(FrameworkElement? value) => fallbackAnchor = value;
    /// <summary>
    /// Does nothing while the panel is collapsed, so callers may invoke it on any layout change.
    /// </summary>
    internal void RefreshAnchor() {
        if (panel.Visibility != Visibility.Visible) return;
        PositionPanel();
        UpdatePinnedAppearance();
    }
    /// <summary>
    /// Suspending also closes a pinned panel, and OpenCore refuses to open until hover is resumed.
    /// </summary>
    internal void SuspendHover(bool suspended) {
        hoverSuspended = suspended;
        if (suspended) Close();
    }
    internal ServiceResponseFlyoutController(FrameworkElement host, FrameworkElement anchor, FrameworkElement sidebar,
        Border panel, Window owner, Action refresh) : this(host, anchor, sidebar, panel, owner, refresh, true) { }

    internal ServiceResponseFlyoutController(FrameworkElement host, FrameworkElement anchor, FrameworkElement sidebar,
        Border panel, Window owner, Action refresh, bool previewOnHover) {
        this.host = host; this.anchor = anchor; this.sidebar = sidebar; this.panel = panel; this.owner = owner; this.refresh = refresh; this.previewOnHover = previewOnHover;
        // The 250 ms delay lets the pointer cross the gap from the anchor to the panel; PanelEnter
        // stops the timer before it fires.
        hide = new DispatcherTimer(DispatcherPriority.Background, owner.Dispatcher) { Interval = TimeSpan.FromMilliseconds(250) };
        hide.Tick += HideTick;
        if (panel.Child is ServiceResponseView view) view.CloseRequested += CloseRequested;
        // Hover mode is driven by the anchor and panel mouse events. Otherwise sidebar resizes are
        // watched, so a pinned panel follows the pane as it opens or closes.
        if (previewOnHover) {
            anchor.MouseEnter += AnchorEnter; panel.MouseEnter += PanelEnter; anchor.MouseLeave += Leave; panel.MouseLeave += Leave;
        }
        else sidebar.SizeChanged += SizeChanged;
        owner.Deactivated += Deactivated; owner.PreviewMouseDown += OutsideClick; owner.PreviewKeyDown += KeyDown;
        host.SizeChanged += SizeChanged; owner.IsVisibleChanged += VisibilityChanged;
    }

    internal void Open() => OpenCore(false);

    private void OpenCore(bool allowFallback) {
        // Plain Open passes false, so a hover preview needs the real anchor to be visible. PinOpen
        // passes true and may open next to the fallback anchor.
        if (hoverSuspended || !owner.IsVisible || !ActiveAnchor!.IsVisible || (!allowFallback && !anchor.IsVisible)) return;
        hide.Stop();
        // An already open panel only has its pending hide cancelled; refresh is not run again.
        if (panel.Visibility == Visibility.Visible) return;
        refresh();
        panel.Visibility = Visibility.Visible;
        PositionPanel();
    }

    internal void PinOpen() {
        OpenCore(true);
        // The pin is recorded only if the guards actually let the panel open.
        keepOpen = panel.Visibility == Visibility.Visible;
        UpdatePinnedAppearance();
    }

    internal void TogglePinned() {
        if (keepOpen) Close();
        else PinOpen();
    }

    private void PositionPanel() {
        // Measure counts the margin in DesiredSize, so the previous offset is cleared before
        // measuring.
        panel.Margin = new Thickness(0);
        // Leaves an 8 px gap at the top and bottom, with 1 as the minimum.
        var height = Math.Max(1, host.ActualHeight - 16);
        var location = ActiveAnchor!.TranslatePoint(new Point(), host);
        // With the NavigationView pane open, the panel starts at the larger of ActualWidth and
        // OpenPaneLength, so it clears the open pane. Only Y comes from the anchor.
        var paneExtent = sidebar is Wpf.Ui.Controls.NavigationView { IsPaneOpen: true } navigation
            ? Math.Max(sidebar.ActualWidth, navigation.OpenPaneLength) : sidebar.ActualWidth;
        location.X = sidebar.TranslatePoint(new Point(paneExtent, 0), host).X;
        // For example, a host 1000 wide with X = 320 gives min(390, 672) = 390, while a host 600
        // wide gives 272.
        panel.Width = Math.Min(390, Math.Max(1, host.ActualWidth - location.X - 8));
        panel.MaxHeight = height;
        panel.Height = Math.Min(480, height);
        panel.Measure(new Size(panel.Width, height));
        // Keeps the bottom 8 px above the host's bottom edge but never goes above 8. For example,
        // host height 600, anchor Y 500 and desired height 480 give min(500, 112) = 112.
        var top = Math.Max(8, Math.Min(location.Y, host.ActualHeight - panel.DesiredSize.Height - 8));
        // Limits the height to the space below the chosen top, so the panel cannot run past the
        // host.
        panel.MaxHeight = Math.Max(1, host.ActualHeight - top - 8);
        panel.Margin = new Thickness(Math.Max(0, location.X), top, 0, 0);
    }
    private void UpdatePinnedAppearance() {
        // Clearing the value restores the template's own background.
        if (!keepOpen || !anchor.IsVisible) {
            pinnedHighlight?.ClearValue(Border.BackgroundProperty); pinnedHighlight = null; return; }
        if (anchor is not Control control) return;
        // ApplyTemplate makes the template parts exist before FindName. A non-Control anchor, or
        // one without MainBorder, simply gets no highlight.
        control.ApplyTemplate();
        pinnedHighlight = control.Template?.FindName("MainBorder", control) as Border;
        pinnedHighlight?.SetResourceReference(Border.BackgroundProperty, "NavigationViewItemBackgroundPointerOver");
    }

    internal void Close() {
        // The state is captured first so that Closed fires only on a real transition, even though
        // several events may call Close.
        var wasVisible = panel.Visibility == Visibility.Visible;
        hide.Stop();
        keepOpen = false;
        UpdatePinnedAppearance();
        panel.Visibility = Visibility.Collapsed;
        if (wasVisible) Closed?.Invoke(this, EventArgs.Empty);
    }

    private void CloseRequested(object? s, EventArgs e) => Close();

    private void AnchorEnter(object s, System.Windows.Input.MouseEventArgs e) => Open();
    private void PanelEnter(object s, System.Windows.Input.MouseEventArgs e) => hide.Stop();
    /// <summary>
    /// A pinned panel ignores the pointer leaving. Otherwise the grace timer starts.
    /// </summary>
    private void Leave(object s, System.Windows.Input.MouseEventArgs e) { if (!keepOpen) hide.Start(); }
    private void HideTick(object? s, EventArgs e) {
        hide.Stop();
        // The pointer is checked again after the delay, so briefly leaving and re-entering the
        // anchor or panel keeps it open.
        if (!keepOpen && !anchor.IsMouseOver && !panel.IsMouseOver) Close();
    }
    private void OutsideClick(object s, System.Windows.Input.MouseButtonEventArgs e) {
        // PreviewMouseDown on the owner sees every click in the window before its target. Clicks
        // on the anchor or panel do not count as outside clicks.
        if (!keepOpen && !anchor.IsMouseOver && !panel.IsMouseOver) Close();
    }
    private void KeyDown(object s, KeyEventArgs e) {
        // Marked handled so Escape stops here once it has closed the panel.
        if (e.Key == Key.Escape && panel.Visibility == Visibility.Visible) { Close(); e.Handled = true; }
    }
    private void Deactivated(object? s, EventArgs e) { if (!keepOpen) Close(); }
    private void SizeChanged(object s, SizeChangedEventArgs e) {
        // A resize repositions a pinned, open panel; in every other case the panel is closed.
        if (keepOpen && panel.Visibility == Visibility.Visible) PositionPanel();
        else Close();
    }
    /// <summary>
    /// IsVisibleChanged fires both ways; only hiding closes the panel.
    /// </summary>
    private void VisibilityChanged(object s, DependencyPropertyChangedEventArgs e) { if (!owner.IsVisible) Close(); }

    public void Dispose() {
        // Close runs while handlers are still attached, so Closed listeners are notified one last
        // time.
        Close();
        hide.Tick -= HideTick;
        if (panel.Child is ServiceResponseView view) view.CloseRequested -= CloseRequested;
        if (previewOnHover) {
            anchor.MouseEnter -= AnchorEnter; panel.MouseEnter -= PanelEnter; anchor.MouseLeave -= Leave; panel.MouseLeave -= Leave;
        }
        else sidebar.SizeChanged -= SizeChanged;
        owner.Deactivated -= Deactivated; owner.PreviewMouseDown -= OutsideClick; owner.PreviewKeyDown -= KeyDown;
        host.SizeChanged -= SizeChanged; owner.IsVisibleChanged -= VisibilityChanged;
    }
}
