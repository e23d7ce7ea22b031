/*
 * The moving picture and drop placement of one sidebar shortcut drag. Create takes a snapshot of
 * the shortcut's icon into a popup that follows the pointer over the peer shortcuts; UpdateTarget
 * works out the place the shortcut would take (before or after the hovered peer, by its half) and
 * AcceptDrop moves it there in ToolShortcuts. Finish and Dispose close the popup.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ZalreLia.UI.ToolCenter;

internal sealed class ToolShortcutDragVisual : IDisposable
{
    private readonly FrameworkElement source;
    private readonly ToolShortcuts shortcuts;
    private readonly string id;
    private readonly Popup popup;
    private readonly Point grab;

    private ToolShortcutDragVisual(FrameworkElement source, Point grab, ToolShortcuts shortcuts, string id)
    {
        this.source = source;
        this.grab = grab;
        this.shortcuts = shortcuts;
        this.id = id;
        var icon = ToolShortcutDragController.UsesFullSizeDragPreview(source) ? source : ToolShortcutDragController.GetDragIcon(source);
        popup = new Popup
        {
            AllowsTransparency = true,
            IsHitTestVisible = false,
            Placement = PlacementMode.Relative,
            PlacementTarget = source,
            Child = new Rectangle
            {
                Width = Math.Max(1, icon.ActualWidth),
                Height = Math.Max(1, icon.ActualHeight),
                Fill = new VisualBrush(icon),
                Opacity = 0.7,
                IsHitTestVisible = false
            }
        };
    }

    internal static ToolShortcutDragVisual Create(FrameworkElement source, Point position, ToolShortcuts shortcuts, string id)
    {
        var visual = new ToolShortcutDragVisual(source, position, shortcuts, id);
        visual.Follow(source, position);
        visual.popup.IsOpen = true;
        return visual;
    }

    /// <summary>
    /// True when the pointer is over a peer shortcut of the same owner, which is where a drop is
    /// accepted.
    /// </summary>
    internal bool UpdateTarget(FrameworkElement target, Point position)
    {
        Follow(target, position);
        return TargetIndex(target, position) >= 0;
    }

    internal bool AcceptDrop(FrameworkElement target, Point position)
    {
        int index = TargetIndex(target, position);
        if (index < 0) return false;
        shortcuts.Move(id, index);
        return true;
    }

    internal void Finish() => popup.IsOpen = false;

    public void Dispose() => popup.IsOpen = false;

    private void Follow(FrameworkElement target, Point position)
    {
        popup.PlacementTarget = target;
        popup.HorizontalOffset = position.X - grab.X;
        popup.VerticalOffset = position.Y - grab.Y;
    }

    /// <summary>
    /// The new index in ToolShortcuts.Ids: the hovered peer's place, or the one after it when the
    /// pointer is in its lower half, counted without the dragged shortcut itself.
    /// </summary>
    private int TargetIndex(FrameworkElement target, Point position)
    {
        if (!shortcuts.Contains(id)) return -1;
        var peers = ToolShortcutDragController.GetPeers(source, shortcuts);
        int peer = -1;
        for (int i = 0; i < peers.Count; i++)
            if (ReferenceEquals(peers[i], target)) peer = i;
        if (peer < 0) return -1;
        int current = -1;
        for (int i = 0; i < peers.Count; i++)
            if (ReferenceEquals(peers[i], source)) current = i;
        int index = position.Y > target.ActualHeight / 2 ? peer + 1 : peer;
        if (current >= 0 && current < index) index--;
        return Math.Clamp(index, 0, shortcuts.Ids.Count - 1);
    }
}
