/*
 * Keeps a WPF ListView's transcript from jumping while rows change size. Each row's natural height
 * passes through Measure, which asks a per-item state machine for a reserved height and pins the
 * row's ListViewItem to it. Height given up by shrinking rows is parked on the last item as tail
 * space, so the total extent holds until later growth uses it up. When items, size or layout
 * change, the controller saves an anchor (an item plus its leading-edge offset in the
 * ScrollViewer) and, on a later dispatcher pass, scrolls by however far that item moved. A
 * converter at the end shows an element only when the bound meeting value is owned by the current
 * user.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using ZalreLia.UI.Shared;

namespace ZalreLia.Controls;

public sealed class TranscriptScrollController : IDisposable
{
    /// <summary>
    /// Inherits lets every element under the ListView read the same controller through GetOwner
    /// without being set itself; the constructor sets it on the view and Dispose sets it back to
    /// null.
    /// </summary>
    public static readonly DependencyProperty OwnerProperty =
        DependencyProperty.RegisterAttached(
            "Owner",
            typeof(TranscriptScrollController),
            typeof(TranscriptScrollController),
            new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.Inherits));

    public static TranscriptScrollController? GetOwner(
        DependencyObject target)
        => (TranscriptScrollController?)target.GetValue(OwnerProperty);

    public static void SetOwner(
        DependencyObject target,
        TranscriptScrollController? owner)
        => target.SetValue(OwnerProperty, owner);

    public bool IsHorizontal
    {
        get => isHorizontal;
        set
        {
            if (isHorizontal == value)
                return;

            // A manual search/read session owns the viewport while switching
            // layout. Keeping Recording anchoring alive here introduces a second
            // scroll writer, which makes the transition appear to ignore input.
            CancelAnchorRestore();
            isHorizontal = value;
            ResetLayout();
            // Aborts the restore that ResetLayout just queued and drops the anchor it captured, so
            // the switch itself never moves the scroll offset.
            CancelAnchorRestore();
        }
    }

    /// <summary>
    /// While disabled, containers stay at automatic height, and only then does
    /// ItemPropertiesChanged restore positions in horizontal layout.
    /// </summary>
    public bool Enabled
    {
        get => enabled;
        set
        {
            if (enabled == value)
                return;

            CancelPropertyRestore();
            enabled = value;
            ResetLayout();
        }
    }

    /// <summary>
    /// Increases on every ResetLayout and on Dispose, so a holder of an older value can tell that
    /// measurements were discarded since it was read.
    /// </summary>
    public int Generation => generation;
    internal TranscriptScrollStability State => state;

    /// <summary>
    /// LayoutReset fires inside ResetLayout before the anchor is captured; AnchorRestoring fires
    /// only after the saved item's row is found, just before the offset changes.
    /// </summary>
    public event EventHandler? LayoutReset;
    public event EventHandler? AnchorRestoring;

    private readonly TranscriptScrollStability state = new();

    // WeakReference prevents transcript lifetime from being tied to localized
    // event subscriptions. Live rows are pruned whenever ownership changes.
    private readonly List<WeakReference<TranscriptRow>> rows = new();
    /// <summary>
    /// Kept equal by Synchronize to the current items that implement INotifyPropertyChanged, each
    /// subscribed once through the weak event manager.
    /// </summary>
    private readonly HashSet<INotifyPropertyChanged> observedItems = new();
    readonly ListView view;
    readonly Func<object, bool> shouldStabilize;
    /// <summary>
    /// enabled starts true, so stabilization is on from construction; once disposed is set, every
    /// entry point returns early.
    /// </summary>
    bool enabled = true, isHorizontal, disposed;

    public TranscriptScrollController(
        ListView view,
        Func<object, bool>? shouldStabilize = null)
    {
        this.view = view;
        this.shouldStabilize = shouldStabilize ?? (_ => true);
        SetOwner(view, this);
        ((INotifyCollectionChanged)view.Items).CollectionChanged += ItemsChanged;
        view.SizeChanged += ViewSizeChanged;
        // Seeds the height state and the property subscriptions with items already in the list
        // before any event arrives.
        Synchronize();
    }
    
    /// <summary>
    /// Removes stale subscriptions before adding new ones, so an item that stays in the list is
    /// never subscribed twice.
    /// </summary>
    void Synchronize()
    {
        state.Synchronize(view.Items.Cast<object>());

        var current = view.Items.OfType<INotifyPropertyChanged>()
            .ToHashSet();
        // Do not use ReferenceEqualityComparer for event subscriptions: boxed
        // numeric/string types such as Recording=0 can share one reference
        // across lifetimes, which silently breaks unsubscription.
        foreach (var item in observedItems.Where(item => !current.Contains(item))
            .ToArray())
        {
            PropertyChangedEventManager.RemoveHandler(
                item, ItemPropertiesChanged, string.Empty);
            observedItems.Remove(item);
        }
        foreach (var item in current)
        {
            if (observedItems.Add(item))
                PropertyChangedEventManager.AddHandler(
                    item, ItemPropertiesChanged, string.Empty);
        }
    }

    /// <summary>
    /// The first property change captures an anchor, and later changes before the queued
    /// ContextIdle callback runs reuse it, so a burst of changes costs one scroll back to the
    /// position before the first change.
    /// </summary>
    void ItemPropertiesChanged(
        object? sender,
        PropertyChangedEventArgs e)
    {
        if (disposed
            || !isHorizontal 
            || enabled 
            || !view.Dispatcher.CheckAccess()
            || sender is not INotifyPropertyChanged item
            || !observedItems.Contains(item))
            { return; }

        propertyAnchor ??= CaptureAnchor();
        if (propertyAnchor is null
            || propertyRestoreOperation?.Status
                == DispatcherOperationStatus.Pending)
            { return; }

        propertyRestoreOperation = view.Dispatcher.BeginInvoke(
            DispatcherPriority.ContextIdle,
            new Action(() =>
            {
                var saved = propertyAnchor;
                propertyAnchor = null;
                // Rechecked when the callback runs because Enabled or the layout may have changed
                // since queueing; the anchor is cleared either way.
                if (!enabled && isHorizontal)
                    ApplyAnchor(saved);
            }));
    }

    void CancelPropertyRestore()
    {
        propertyRestoreOperation?.Abort();
        propertyAnchor = null;
    }
    /// <summary>
    /// Two separate pipelines: restoreOperation with anchor serves collection, size and measure
    /// changes at Loaded priority, and propertyRestoreOperation with propertyAnchor serves item
    /// property changes at ContextIdle.
    /// </summary>
    DispatcherOperation? restoreOperation, propertyRestoreOperation;
    Anchor? anchor, propertyAnchor;
    private int generation;

    /// <summary>
    /// Appends need an anchor only in horizontal layout or when tail space is parked, because
    /// Synchronize makes the new item the last one and the old last row loses that space; every
    /// other action can move existing rows.
    /// </summary>
    void ItemsChanged(
        object? sender,
        NotifyCollectionChangedEventArgs e)
    {
        CancelPropertyRestore();
        if ((e.Action == NotifyCollectionChangedAction.Add
            && (isHorizontal || state.TailSpace > 0))
            || e.Action is NotifyCollectionChangedAction.Remove
                or NotifyCollectionChangedAction.Move
                or NotifyCollectionChangedAction.Replace
                or NotifyCollectionChangedAction.Reset)
        {
            anchor ??= CaptureAnchor();
        }
        // Discards all heights so every row is measured again from zero.
        if (e.Action == NotifyCollectionChangedAction.Reset)
            state.Reset();
        Synchronize();
        InvalidateRows();
        QueueAnchorRestore();
    }

    /// <summary>
    /// Width changes always rebuild measurements; height changes do so only in horizontal layout.
    /// </summary>
    void ViewSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged || (isHorizontal && e.HeightChanged))
            ResetLayout();
    }

    /// <summary>
    /// The anchor is captured from the still-valid layout before state is cleared, and the restore
    /// is queued only after rows are invalidated; an anchor already pending is kept.
    /// </summary>
    public void ResetLayout()
    {
        if (disposed)
            return;

        CancelPropertyRestore();
        generation++;
        LayoutReset?.Invoke(this, EventArgs.Empty);
        anchor ??= CaptureAnchor();
        state.Reset();
        Synchronize();
        InvalidateRows();
        QueueAnchorRestore();
    }

    /// <summary>
    /// Drops collected rows and rows no longer under the view, then adds this row once, compared by
    /// reference.
    /// </summary>
    internal void Register(TranscriptRow row)
    {
        rows.RemoveAll(
            reference => !reference.TryGetTarget(out var existing) ||
                         !existing.IsDescendantOf(view));
        if (!rows.Any(reference =>
            reference.TryGetTarget(out var existing) &&
            ReferenceEquals(existing, row)))
            rows.Add(new(row));
    }

    /// <summary>
    /// Pruning happens at the call, but the selection is lazy, so the rows list must not change
    /// while a caller enumerates it.
    /// </summary>
    IEnumerable<TranscriptRow> LiveRows()
    {
        rows.RemoveAll(
            reference => !reference.TryGetTarget(out var existing) ||
                         !existing.IsDescendantOf(view));
        return rows.Select(reference =>
                reference.TryGetTarget(out var row) ? row : null)
            .Where(row => row is not null)!;
    }

    /// <summary>
    /// A container gets a fixed height only when stabilization applies and its item has a
    /// measurement; otherwise NaN restores automatic height.
    /// </summary>
    void InvalidateRows()
    {
        foreach (var row in LiveRows())
        {
            if (row.TemplatedParent is ListViewItem item)
                item.SetCurrentValue(FrameworkElement.HeightProperty,
                    enabled && !isHorizontal && !TranscriptRow.GetFitToViewport(row)
                    && !row.UsesManuscriptViewport
                    && state.IsMeasured(row.DataContext)
                    ? state.ReservedHeight(row.DataContext)
                    : double.NaN);
            row.InvalidateMeasure();
        }
        view.InvalidateMeasure();
    }

    /// <summary>
    /// Returns the height the row should claim; exempt rows and a disabled or disposed controller
    /// get the natural height back.
    /// </summary>
    internal double Measure(TranscriptRow row, double naturalHeight)
    {
        if (isHorizontal || TranscriptRow.GetFitToViewport(row)
            || row.UsesManuscriptViewport)
        {
            if (row.TemplatedParent is ListViewItem item && !double.IsNaN(item.Height))
                item.SetCurrentValue(FrameworkElement.HeightProperty, double.NaN);
            return naturalHeight;
        }
        if (!enabled || disposed)
            return naturalHeight;

        // A stabilized non-last row that shrinks while wholly above the viewport (bottom edge at
        // or above the viewer's top) would pull everything below it upward. So an anchor is taken
        // from the previous arrangement, because this pass has not arranged rows yet.
        if (!state.IsLast(row.DataContext)
            && state.IsMeasured(row.DataContext)
            && naturalHeight < state.ReservedHeight(row.DataContext)
            && shouldStabilize(row.DataContext)
            && Viewer() is { } viewer
            && row.IsDescendantOf(viewer)
            && row.TranslatePoint(
                new(0, row.ActualHeight), viewer).Y <= 0)
        {
            anchor ??= CaptureAnchor(usePreviousLayout: true);
            QueueAnchorRestore();
        }

        var previousSpace = state.TailSpace;
        // Example: a row reserved at 100 now measures 80, so TailSpace rises by 20, this row
        // claims 80 and a last row of natural height 50 claims 70, leaving the total unchanged.
        var reserved = state.Measure(
            row.DataContext,
            naturalHeight,
            shouldStabilize(row.DataContext));
        if (row.TemplatedParent is ListViewItem container
            && container.Height != reserved)
            container.SetCurrentValue(FrameworkElement.HeightProperty, reserved);
        if (Math.Abs(previousSpace - state.TailSpace) > .01)
        {
            // Free the old tail immediately when a non-terminal row grows
            // beyond its reservation. The reservation is then recalculated from
            // the row's new natural height by this same layout pass.
            foreach (var other in LiveRows())
            {
                // Only the last row carries TailSpace, so only it must re-measure to claim the new
                // amount.
                if (other != row && state.IsLast(other.DataContext))
                    other.InvalidateMeasure();
            }
        }
        return reserved;
    }

    /// <summary>
    /// The first ScrollViewer met in a depth-first walk of the view's visual tree.
    /// </summary>
    ScrollViewer? Viewer() => Descendants(view)
        .OfType<ScrollViewer>().FirstOrDefault();

    /// <summary>
    /// Returns null when there is no ScrollViewer or no row shows any part. In vertical layout it
    /// returns the first visible row in registration order; in horizontal layout it returns the row
    /// with the widest visible part, and ties keep the earlier row.
    /// </summary>
    Anchor? CaptureAnchor(bool usePreviousLayout = false)
    {
        if (Viewer() is not { } viewer)
            return null;

        Anchor? anchor = null;
        double largestVisibleExtent = 0;
        foreach (var row in LiveRows().Where(row =>
            view.Items.Contains(row.DataContext)))
        {
            // Rows awaiting arrange would report stale positions, except when called from Measure,
            // where the previous arrangement is the one wanted.
            if (!usePreviousLayout && !row.IsArrangeValid)
                continue;
            if (row.IsDescendantOf(viewer))
            {
                var relative = row.TransformToAncestor(viewer)
                    .TransformBounds(new(row.RenderSize));
                // Use the leading edge for both layouts so restoration can
                // travel back by the exact production-size delta.
                var start = isHorizontal ? relative.Left : relative.Top;
                var size = isHorizontal
                    ? row.ActualWidth
                    : row.ActualHeight;
                // Example: in a viewport 500 tall, a row at -30 with height 100 is visible from 0
                // to 70, an extent of 70, and is anchored at -30.
                var viewportStart = Math.Max(
                    0,
                    start);
                var viewportEnd = Math.Min(
                    isHorizontal
                        ? viewer.ActualWidth
                        : viewer.ActualHeight,
                    start + size);
                var visibleExtent = viewportEnd - viewportStart;
                if (visibleExtent <= 0)
                    continue;

                // Recording rows are fit-to-viewport, so every visible row is
                // equally "fitted"; anchoring the first visible row preserves
                // the place the transition was started from.  Historical and
                // search rows are content-sized; there the dominant visible
                // exchange remains the reading focus while measurements above
                // or below it change.
                if (!isHorizontal)
                    return new(row.DataContext, start);
                if (visibleExtent <= largestVisibleExtent)
                    continue;
                    
                largestVisibleExtent = visibleExtent;
                anchor = new(row.DataContext, start);
            }
        }
        return anchor;
    }

    /// <summary>
    /// Only one restore is queued at a time; anchors taken while it is pending merge into the saved
    /// one, and Loaded priority runs after pending layout and render work.
    /// </summary>
    void QueueAnchorRestore()
    {
        if (anchor is null
            || restoreOperation?.Status == DispatcherOperationStatus.Pending)
            return;
        restoreOperation = view.Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded, new Action(RestoreAnchor));
    }

    /// <summary>
    /// The field is cleared before scrolling so a capture caused by the scroll starts a new anchor.
    /// </summary>
    internal void RestoreAnchor()
    {
        var saved = anchor;
        anchor = null;
        ApplyAnchor(saved);
    }

    /// <summary>
    /// Does nothing when disposed, with no anchor or ScrollViewer, or when no live row still shows
    /// the saved item, matched by reference.
    /// </summary>
    void ApplyAnchor(Anchor? saved)
    {
        if (disposed || saved is null)
            return;
        if (Viewer() is not { } viewer)
            return;
        if (isHorizontal)
        {
            // Recording's fit-to-viewport rows are measured against the previous
            // viewport.  Complete their mode-specific layout before querying the
            // row's new top; reading the stale pre-switch geometry causes the
            // timeline to land outside the viewport and read as jumbled/blank.
            view.UpdateLayout();
        }

        var row = LiveRows()
            .FirstOrDefault(row =>
                ReferenceEquals(row.DataContext, saved.Key)
                && row.IsDescendantOf(viewer));
        if (row is null)
            return;
        AnchorRestoring?.Invoke(this, EventArgs.Empty);
        var top = row.TransformToAncestor(viewer)
            .TransformBounds(new(row.RenderSize));
        // Example: saved at -30 and now at 10, the offset grows by 40, which brings the row back
        // to -30; horizontal moves under 0.01 are ignored.
        if (isHorizontal)
        {
            var delta = top.Left - saved.Top;
            if (Math.Abs(delta) > 0.01)
                viewer.ScrollToHorizontalOffset(viewer.HorizontalOffset + delta);
        }
        else
        {
            viewer.ScrollToVerticalOffset(
                viewer.VerticalOffset + top.Top - saved.Top);
        }
    }

    /// <summary>
    /// Stops both restore pipelines and drops their anchors.
    /// </summary>
    public void CancelAnchorRestore()
    {
        CancelPropertyRestore();
        restoreOperation?.Abort();
        anchor = null;
    }

    /// <summary>
    /// Lazy, recursive, parent-before-children walk.
    /// </summary>
    internal static IEnumerable<DependencyObject> Descendants(
        DependencyObject parent)
    {
        for (var index = 0;
             index < VisualTreeHelper.GetChildrenCount(parent);
             index++)
        {
            var child = VisualTreeHelper.GetChild(parent, index);
            yield return child;
            foreach (var grandChild in Descendants(child))
                yield return grandChild;
        }
    }

    /// <summary>
    /// A second call does nothing. ClearValue removes the heights set by SetCurrentValue, and
    /// nulling the events releases their subscribers.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;

        disposed = true;
        generation++;
        restoreOperation?.Abort();
        CancelPropertyRestore();
        foreach (var item in observedItems)
            PropertyChangedEventManager.RemoveHandler(
                item, ItemPropertiesChanged, string.Empty);
        observedItems.Clear();
        ((INotifyCollectionChanged)view.Items).CollectionChanged -= ItemsChanged;
        view.SizeChanged -= ViewSizeChanged;
        foreach (var row in LiveRows())
        {
            if (row.TemplatedParent is ListViewItem item)
                item.ClearValue(FrameworkElement.HeightProperty);
        }
        SetOwner(view, null);
        state.Reset();
        rows.Clear();
        anchor = null;
        LayoutReset = null;
        AnchorRestoring = null;
    }

    /// <summary>
    /// Top holds the leading edge relative to the ScrollViewer: the left offset in horizontal
    /// layout and the top offset in vertical layout.
    /// </summary>
    private sealed record Anchor(object Key, double Top);
}

/// <summary>
/// Small deterministic state machine used by the WPF controller.  It moves
/// the height given up by shrinking stabilized rows to the live terminal row
/// until later growth absorbs it.
/// </summary>
internal sealed class TranscriptScrollStability
{
    /// <summary>
    /// Only the last 1200 items get entries; earlier items stay unmeasured, so they keep their
    /// natural height and automatic container height.
    /// </summary>
    internal const int EntryLimit = 1200;

    /// <summary>
    /// Height starts at 0; Measured tells a real measurement apart from that default.
    /// </summary>
    private sealed class Entry
    {
        internal double Height;
        internal bool Measured;
    }

    /// <summary>
    /// Keys are compared by reference, so equal-valued items keep separate entries.
    /// </summary>
    private readonly Dictionary<object, Entry>
        entries = new(ReferenceEqualityComparer.Instance);
    private object? last;

    /// <summary>
    /// Height freed by shrinking rows, added to the last item's reservation and never below zero.
    /// </summary>
    internal double TailSpace { get; private set; }
    internal int Count => entries.Count;
    internal bool IsLast(object? key) => ReferenceEquals(key, last);
    internal bool IsMeasured(object? key)
        => key is not null && entries.TryGetValue(key, out var entry)
            && entry.Measured;

    /// <summary>
    /// When the last item changes, TailSpace is kept and moves to the new last item; it is cleared
    /// only when no items remain.
    /// </summary>
    internal void Synchronize(IEnumerable<object> items)
    {
        var retained = items.TakeLast(EntryLimit).ToArray();
        var live = new HashSet<object>(retained, ReferenceEqualityComparer.Instance);
        foreach (var key in entries.Keys.Where(key => !live.Contains(key)).ToArray())
            entries.Remove(key);
        foreach (var item in retained)
            entries.TryAdd(item, new());
        last = retained.LastOrDefault();
        if (last is null)
            TailSpace = 0;
    }

    /// <summary>
    /// Example: with TailSpace 20, a row growing from 80 to 110 has growth 30, so TailSpace becomes
    /// max(0, 20 - 30) = 0. A first measurement counts its whole height as growth.
    /// </summary>
    internal double Measure(
        object? key,
        double naturalHeight,
        bool stabilize = true)
    {
        naturalHeight = Clean(naturalHeight);
        if (key is null || !entries.TryGetValue(key, out var entry))
            return naturalHeight;

        var previous = entry.Height;
        entry.Measured = true;
        entry.Height = naturalHeight;
        var growth = entry.Height - previous;
        // A non-stabilized row that shrinks adds no space, but its growth still uses space up.
        if (stabilize || growth > 0)
            TailSpace = Math.Max(0, TailSpace - growth);
        return entry.Height + (IsLast(key) ? TailSpace : 0);
    }

    /// <summary>
    /// Same sum as Measure without recording anything; unknown or null keys give 0.
    /// </summary>
    internal double ReservedHeight(object? key)
        => key is not null && entries.TryGetValue(key, out var entry)
            ? entry.Height + (IsLast(key) ? TailSpace : 0)
            : 0;

    /// <summary>
    /// Forgets every entry, the last item and the parked space.
    /// </summary>
    internal void Reset()
    {
        entries.Clear();
        last = null;
        TailSpace = 0;
    }

    /// <summary>
    /// NaN, infinities, zero and negatives become 0.
    /// </summary>
    private static double Clean(double value)
        => double.IsFinite(value) && value > 0 ? value : 0;
}

/// <summary>
/// The bound value is read as a string (any other type becomes null) and checked against the
/// current user's code, which is null when there is no user. A false result gives Collapsed, so the
/// element takes no layout space.
/// </summary>
public sealed class MeetingHostVisibilityConverter : IValueConverter
{
    public object Convert(
        object? value,
        Type targetType,
        object? parameter,
        System.Globalization.CultureInfo culture)
        => ZalreLia.UI.Shared.MeetingPresentation.IsOwnedBy(
                value as string,
                AppContext.User?.UserCode)
            ? Visibility.Visible
            : Visibility.Collapsed;

    /// <summary>
    /// Throws, so bindings using this converter must be one-way.
    /// </summary>
    public object ConvertBack(
        object? value,
        Type targetType,
        object? parameter,
        System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
