/*
 * Turns one sidebar element into a press, drag and drop target for a single shortcut id. A left
 * press captures the mouse: releasing inside the element runs the click action, and moving past
 * the system drag distance starts a blocking move drag. The drag carries the ToolShortcuts
 * instance and the id. Each controller stores itself on its element through an attached property,
 * so static helpers and other controllers can find its peers, drag icon and preview setting from
 * the element alone. A drop target accepts only payloads from the same ToolShortcuts instance
 * whose id is still present, and it leaves placement to the drag visual.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace ZalreLia.UI.ToolCenter;

internal sealed class ToolShortcutDragController : IDisposable
{
    internal const string DataFormat = "FenveRix.SidebarToolShortcut";
    /// <summary>
    /// Holds the controller on its element, so GetPeers, GetDragIcon and UsesFullSizeDragPreview
    /// can work from a bare FrameworkElement.
    /// </summary>
    private static readonly DependencyProperty ControllerProperty = DependencyProperty.RegisterAttached("Controller", typeof(ToolShortcutDragController), typeof(ToolShortcutDragController));
    private readonly FrameworkElement element;
    private readonly string id;
    private readonly ToolShortcuts shortcuts;
    private readonly Func<bool> enabled;
    private readonly Action click;
    private readonly Action<bool> suspendHover;
    private readonly Func<DependencyObject, IDataObject, DragDropEffects, DragDropEffects> startDrag;
    /// <summary>
    /// start is the press point in element coordinates; pressed lasts from an accepted press until
    /// release or cancel; dragging is true only while startDrag runs.
    /// </summary>
    private Point start; private bool pressed, dragging; private ToolShortcutDragVisual? dragVisual; private bool disposed;
    private readonly bool originalAllowDrop; private readonly ToolShortcutIconMotion iconMotion;
    internal Func<IReadOnlyList<FrameworkElement>>? Peers { get; init; }
    internal FrameworkElement? DragIcon { get; init; }
    internal bool FullSizeDragPreview { get; init; }
    internal FrameworkElement? DragHandle { get; init; }
    internal ToolShortcutDragController(FrameworkElement element, string id, ToolShortcuts shortcuts, Func<bool> enabled, Action click, Action<bool> suspendHover, Func<DependencyObject, IDataObject, DragDropEffects, DragDropEffects>? startDrag = null)
    {
        this.element = element;
        this.id = id;
        this.shortcuts = shortcuts;
        this.enabled = enabled;
        this.click = click;
        this.suspendHover = suspendHover;
        // The default blocks until the drag ends, so the code after the startDrag call runs only
        // once the drop is finished.
        this.startDrag = startDrag ?? ((source, data, effects) => DragDrop.DoDragDrop(source, data, effects));
        element.SetValue(ControllerProperty, this);
        // The old value is read before AllowDrop is forced on, so Dispose can restore it.
        originalAllowDrop = element.AllowDrop;
        element.AllowDrop = true;
        element.PreviewMouseLeftButtonDown += Down;
        element.PreviewMouseLeftButtonUp += Up;
        element.PreviewMouseMove += Move;
        element.LostMouseCapture += LostCapture;
        element.PreviewKeyDown += KeyDown;
        element.DragOver += DragOver;
        element.Drop += Drop;
        iconMotion = new ToolShortcutIconMotion(element);
    }

    /// <summary>
    /// Explicit Peers win and keep their order, minus hidden items. Otherwise the method climbs to
    /// the enclosing NavigationView and keeps visible items whose live controller shares this owner
    /// and whose id is still present, ordered by the owner's Ids (Ids [a,b,c], items b,a gives
    /// a,b). Without a NavigationView, only source is returned.
    /// </summary>
    internal static IReadOnlyList<FrameworkElement> GetPeers(FrameworkElement source, ToolShortcuts owner)
    {
        if (source.GetValue(ControllerProperty) is ToolShortcutDragController controller && controller.Peers != null) return controller.Peers().Where(item => item.IsVisible).ToArray();
        DependencyObject? root = source;
        while (root != null && root is not NavigationView) root = VisualTreeHelper.GetParent(root);
        if (root is not NavigationView navigation) return new[] { source };
        var ids = owner.Ids.ToList();
        return navigation.MenuItems.OfType<FrameworkElement>().Where(item => item.GetValue(ControllerProperty) is ToolShortcutDragController c && !c.disposed && ReferenceEquals(c.shortcuts, owner) && item.IsVisible && owner.Contains(c.id))
            .OrderBy(item => ids.IndexOf(((ToolShortcutDragController)item.GetValue(ControllerProperty)).id)).ToArray();
    }
    /// <summary>
    /// Checked again at every step, so disabling the element or removing the id during a press
    /// cancels it.
    /// </summary>
    private bool CanInteract => !disposed && enabled() && element.IsVisible && element.IsEnabled && shortcuts.Contains(id);
    internal static FrameworkElement GetDragIcon(FrameworkElement source) => (source.GetValue(ControllerProperty) as ToolShortcutDragController)?.DragIcon
        ?? (source as NavigationViewItem)?.Icon ?? source;

    internal static bool UsesFullSizeDragPreview(FrameworkElement source) =>
        (source.GetValue(ControllerProperty) as ToolShortcutDragController)?.FullSizeDragPreview == true;
    private void Down(object sender, MouseButtonEventArgs e)
    {
        // Returns before setting pressed, so a refused press never captures the mouse or swallows
        // the event.
        if (!CanInteract || e.ChangedButton != MouseButton.Left) return;
        if (DragHandle != null)
        {
            var child = e.OriginalSource as DependencyObject; var allowed = false;
            // Visual parents are followed for visuals and logical parents otherwise, so a press on
            // non-visual content inside the handle is still found.
            while (child != null && child != element) { if (child == DragHandle) { allowed = true; break; } child = child is Visual ? VisualTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child); }
            if (!allowed) return;
        }
        if (Peers != null)
        {
            var child = e.OriginalSource as DependencyObject;
            // With explicit Peers, presses that land on nested buttons are left to those buttons.
            while (child != null && child != element) { if (child is ButtonBase) return; child = child is Visual ? VisualTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child); }
        }
        // Capture makes sure Up arrives even when the mouse is released outside. Handled stops the
        // element's own click handling from also firing.
        start = e.GetPosition(element); pressed = true; element.CaptureMouse();
        e.Handled = true;
    }
    private void Up(object sender, MouseButtonEventArgs e)
    {
        if (!pressed) return;
        CompletePress(e.GetPosition(element));
        e.Handled = true;
    }

    private void CompletePress(Point point)
    {
        if (!pressed) return;
        // This is computed before CancelPress. A 40x40 element released at (45,10) lies outside
        // the bounds and gets no click.
        var shouldClick = CanInteract && new Rect(element.RenderSize).Contains(point);
        CancelPress(); if (shouldClick) click();
    }
    private void Move(object sender, MouseEventArgs e)
    {
        if (ContinueDrag(e.GetPosition(element), e.LeftButton)) e.Handled = true;
    }

    private bool ContinueDrag(Point position, MouseButtonState button)
    {
        if (!pressed) return false;
        // Losing the button without an Up event, or losing interactivity, ends the press.
        if (!CanInteract || button != MouseButtonState.Pressed) { CancelPress(); return false; }
        // The press stays a click only while both axes stay under their thresholds. With 4px
        // thresholds, (3,3) stays a press and (5,0) starts a drag.
        if (Math.Abs(position.X - start.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(position.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return false;
        // Capture is released before the drag starts, because drag and drop takes over the mouse.
        CancelPress();
        dragging = true;
        iconMotion.Suspend(true); suspendHover(true);
        if (element.ToolTip is ToolTip tip) tip.IsOpen = false;
        try
        {
            dragVisual = ToolShortcutDragVisual.Create(element, position, shortcuts, id);
            // The payload holds object references, so only a drop target in the same process can
            // use it.
            startDrag(element, new DataObject(DataFormat, new Payload(shortcuts, id, dragVisual)), DragDropEffects.Move);
        }
        catch
        {
            dragVisual?.Dispose();
            throw;
        }
        finally { try { dragVisual?.Finish(); } finally { dragging = false; iconMotion.Suspend(false); suspendHover(false); } }
        return true;
    }
    private Payload? GetPayload(DragEventArgs e)
    {
        // Refuses when this target can't interact or when the source doesn't allow Move.
        var ok = CanInteract && e.AllowedEffects.HasFlag(DragDropEffects.Move);
        var payload = ok ? e.Data.GetData(DataFormat) as Payload : null;
        // The owner must be the same instance, and the id must still be in it; otherwise null is
        // returned, which leads to DragDropEffects.None.
        return payload != null && ReferenceEquals(payload.Owner, shortcuts) && shortcuts.Contains(payload.Id) ? payload : null;
    }
    /// <summary>
    /// Move is shown only while the visual accepts this position; otherwise None.
    /// </summary>
    private void DragOver(object sender, DragEventArgs e) { e.Effects = GetPayload(e)?.Visual?.UpdateTarget(element, e.GetPosition(element)) == true ? DragDropEffects.Move : DragDropEffects.None; e.Handled = true; }
    private void Drop(object sender, DragEventArgs e) { e.Effects = GetPayload(e)?.Visual?.AcceptDrop(element, e.GetPosition(element)) == true ? DragDropEffects.Move : DragDropEffects.None; e.Handled = true; }
    private void CancelPress() { pressed = false; if (element.IsMouseCaptured) element.ReleaseMouseCapture(); }
    /// <summary>
    /// Only clears the flag: the capture is already gone, so there is nothing to release.
    /// </summary>
    private void LostCapture(object sender, MouseEventArgs e) { pressed = false; }
    private void KeyDown(object sender, KeyEventArgs e) { if (pressed && e.Key == Key.Escape) { CancelPress(); e.Handled = true; } }
    public void Dispose()
    {
        // A second call returns at once. Pending press and visual state are cleared before the
        // handlers are removed.
        if (disposed) return; disposed = true; iconMotion.Dispose(); CancelPress(); dragVisual?.Dispose(); dragVisual = null;
        // If the controller is disposed during a drag, hover is turned back on here, because the
        // finally block in ContinueDrag may not run.
        if (dragging) suspendHover(false);
        element.PreviewMouseLeftButtonDown -= Down; element.PreviewMouseLeftButtonUp -= Up;
        element.PreviewMouseMove -= Move; element.LostMouseCapture -= LostCapture; element.PreviewKeyDown -= KeyDown;
        element.DragOver -= DragOver; element.Drop -= Drop; element.AllowDrop = originalAllowDrop;
        // Clears the property only if it still points to this controller, so a newer controller on
        // the same element keeps its entry.
        if (ReferenceEquals(element.GetValue(ControllerProperty), this)) element.ClearValue(ControllerProperty);
    }
    private sealed record Payload(ToolShortcuts Owner, string Id, ToolShortcutDragVisual? Visual);
}
