/*
 * Lays out a transcript as side-by-side ListViews, one per speaker plus an optional catch-all
 * column, each showing a filtered ListCollectionView over the same shared source list. A
 * caller-supplied slot function maps each item to a column index, and indexes outside the speaker
 * range go to the catch-all column. Per-column state lives in parallel lists indexed by column.
 * Source changes and extent growth lead to QueueScroll, which scrolls following columns to the end
 * after layout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using ZalreLia.Controls;

namespace ZalreLia.UI.Panels;

internal sealed class MixerTimelineView : Grid, IDisposable
{
    /// <summary>
    /// Registered as inherited and set to true on the grid itself, so item templates inside every
    /// column inherit true.
    /// </summary>
    public static readonly DependencyProperty HideBodySpeakerNamesProperty = DependencyProperty.RegisterAttached(
        "HideBodySpeakerNames", typeof(bool), typeof(MixerTimelineView), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetHideBodySpeakerNames(DependencyObject element) =>
        (bool)element.GetValue(HideBodySpeakerNamesProperty);

    public static void SetHideBodySpeakerNames(DependencyObject element, bool value) =>
        element.SetValue(HideBodySpeakerNamesProperty, value);

    private readonly IList source;
    private readonly INotifyCollectionChanged? changes;
    private readonly Func<bool> autoScroll;
    /// <summary>
    /// Index i in each of these lists refers to column i, in the order the constructor creates the
    /// columns.
    /// </summary>
    private readonly List<ListView> lists = [];
    private readonly List<ListCollectionView> views = [];
    private readonly List<bool> following = [];
    private readonly List<TranscriptScrollController> scrollControllers = [];
    /// <summary>
    /// Until this UTC time, scroll events for the column are treated as programmatic and leave its
    /// following flag unchanged.
    /// </summary>
    private readonly List<DateTime> ignoreScrollUntil = [];
    private readonly List<TextBlock> headers = [];
    private readonly List<Image> headerIcons = [];
    private bool scrollQueued;
    private bool disposed;

    public MixerTimelineView(
        IList source,
        IReadOnlyList<string> speakers,
        Func<object, int> slot,
        DataTemplate template,
        Style itemStyle,
        Func<bool> autoScroll,
        Func<object, bool>? shouldStabilize = null,
        bool showOtherParticipants = true,
        IReadOnlyList<double?>? speakerFontSizes = null,
        IReadOnlyList<ImageSource?>? speakerIcons = null)
    {
        this.source = source;
        this.autoScroll = autoScroll;
        changes = source as INotifyCollectionChanged;
        SetHideBodySpeakerNames(this, true);
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new());
        // For example, two speakers with showOtherParticipants give three columns: 0 and 1 for the
        // speakers and 2 for everything else.
        int generatedColumns = speakers.Count + (showOtherParticipants ? 1 : 0);

        for (int column = 0; column < generatedColumns; column++)
        {
            // This per-iteration copy gives the filter and the event lambdas their own column
            // index rather than the loop's final value.
            int capturedColumn = column;
            ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
            string header = column < speakers.Count ? speakers[column] : "他の参加者・その他";
            TextBlock label = new()
            {
                Text = header,
                ToolTip = header,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = FontWeights.SemiBold
            };
            DockPanel headerContent = new();
            // Only speaker columns get an icon. ElementAtOrDefault yields null when speakerIcons
            // is shorter than speakers, and a null source collapses the image below. The clip, an
            // ellipse centred at 16,16 with radius 16, makes the 32 pixel square round.
            Image icon = new()
            {
                Source = column < speakers.Count ? speakerIcons?.ElementAtOrDefault(column) : null,
                Width = 32,
                Height = 32,
                Stretch = Stretch.UniformToFill,
                Clip = new EllipseGeometry(new(16, 16), 16, 16),
                Margin = new(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            icon.Visibility = icon.Source == null ? Visibility.Collapsed : Visibility.Visible;
            DockPanel.SetDock(icon, Dock.Left);
            headerContent.Children.Add(icon);
            headerContent.Children.Add(label);
            label.VerticalAlignment = VerticalAlignment.Center;
            headerIcons.Add(icon);
            // A blank or whitespace header collapses the header border; the list then starts in
            // row 0 and spans both rows in its place.
            Border headerBorder = new()
            {
                Child = headerContent,
                Padding = new(8),
                BorderThickness = new(0, 0, 0, 1),
                Margin = new(3, 3, 3, 0),
                Visibility = string.IsNullOrWhiteSpace(header) ? Visibility.Collapsed : Visibility.Visible
            };
            headerBorder.SetResourceReference(Border.BorderBrushProperty, "AppBorderBrush");
            SetColumn(headerBorder, column);
            Children.Add(headerBorder);
            // Speaker columns accept items whose slot equals their index. The catch-all column
            // accepts any slot below zero or at least speakers.Count, so with two speakers a slot
            // of -1 or 5 goes there.
            ListCollectionView view = new(source)
            {
                Filter = item => capturedColumn < speakers.Count
                    ? slot(item) == capturedColumn
                    : slot(item) < 0 || slot(item) >= speakers.Count
            };
            ListView list = new()
            {
                ItemsSource = view,
                ItemTemplate = template,
                ItemContainerStyle = itemStyle,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                BorderThickness = new(0),
                Margin = new(3, 0, 3, 24)
            };
            ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
            VirtualizingPanel.SetIsVirtualizing(list, true);
            VirtualizingPanel.SetScrollUnit(list, ScrollUnit.Item);
            SetRow(list, string.IsNullOrWhiteSpace(header) ? 0 : 1);
            if (string.IsNullOrWhiteSpace(header)) SetRowSpan(list, 2);
            SetColumn(list, capturedColumn);
            Children.Add(list);
            lists.Add(list);
            views.Add(view);
            following.Add(true);
            ignoreScrollUntil.Add(DateTime.MinValue);
            var scrollController = new TranscriptScrollController(list, shouldStabilize);
            scrollControllers.Add(scrollController);
            headers.Add(label);
            // A non-null per-speaker size fixes the header's font size; otherwise the header
            // follows the list's font size through a binding.
            if (column < speakers.Count && speakerFontSizes?.ElementAtOrDefault(column) is { } fontSize)
            {
                label.FontSize = fontSize;
            }
            else
            {
                label.SetBinding(TextBlock.FontSizeProperty, new Binding(nameof(ListView.FontSize)) { Source = list });
            }
            // While the controller restores its anchor, scroll events in the next 200 ms are
            // ignored, so the restore is not read as the user leaving the bottom.
            scrollController.AnchorRestoring += (_, _) => ignoreScrollUntil[capturedColumn] = DateTime.UtcNow.AddMilliseconds(200);
            // Any wheel, key or mouse input ends the ignore window and cancels a pending anchor
            // restore, so the user's own scrolling counts at once.
            list.PreviewMouseWheel += (_, _) =>
            {
                ignoreScrollUntil[capturedColumn] = DateTime.MinValue;
                scrollController.CancelAnchorRestore();
            };
            list.PreviewKeyDown += (_, _) =>
            {
                ignoreScrollUntil[capturedColumn] = DateTime.MinValue;
                scrollController.CancelAnchorRestore();
            };
            list.PreviewMouseDown += (_, _) =>
            {
                ignoreScrollUntil[capturedColumn] = DateTime.MinValue;
                scrollController.CancelAnchorRestore();
            };
            list.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, args) =>
            {
                // Only a pure scroll, with no extent change and outside the ignore window, updates
                // following; within 4 pixels of the bottom counts. With ScrollableHeight 500,
                // offset 497 keeps it true and offset 490 clears it. Content growth instead queues
                // a scroll.
                if (args.OriginalSource is ScrollViewer viewer && args.ExtentHeightChange == 0
                    && args.VerticalChange != 0 && DateTime.UtcNow >= ignoreScrollUntil[capturedColumn])
                    following[capturedColumn] = viewer.ScrollableHeight - viewer.VerticalOffset < 4;
                if (args.ExtentHeightChange != 0) QueueScroll();
            }));
        }

        // A source without change notifications triggers scrolls only through extent changes.
        if (changes != null) changes.CollectionChanged += Changed;
    }

    public IReadOnlyList<TextBlock> Headers => headers;
    public IReadOnlyList<ListView> Lists => lists;
    internal IReadOnlyList<Image> HeaderIcons => headerIcons;

    /// <summary>
    /// Marks every column as following again and queues a scroll, overriding any earlier move away
    /// from the bottom.
    /// </summary>
    public void ResumeFollowing()
    {
        for (int i = 0; i < following.Count; i++) following[i] = true;
        QueueScroll();
    }

    public void ResetLayout()
    {
        foreach (var scrollController in scrollControllers)
        {
            scrollController.ResetLayout();
        }
        QueueScroll();
    }

    private void Changed(object? sender, NotifyCollectionChangedEventArgs args) => QueueScroll();

    /// <summary>
    /// Merges bursts of requests into one dispatcher callback at Loaded priority, which runs after
    /// layout, so ScrollToEnd sees the new extent. The flag is cleared first so a request during
    /// the callback can queue another, and the autoScroll callback gates the whole pass.
    /// </summary>
    private void QueueScroll()
    {
        if (disposed || scrollQueued) return;
        scrollQueued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            scrollQueued = false;
            if (disposed || !autoScroll()) return;
            for (int i = 0; i < lists.Count; i++)
            {
                var list = lists[i];
                if (!following[i] || list.Items.Count == 0) continue;
                var viewer = FindScrollViewer(list);
                // The ignore window opens before scrolling, so the resulting ScrollChanged is not
                // read as a user scroll.
                ignoreScrollUntil[i] = DateTime.UtcNow.AddMilliseconds(200);
                viewer?.ScrollToEnd();
            }
        });
    }

    /// <summary>
    /// Searches the visual tree depth-first for the first ScrollViewer, the one inside the
    /// ListView's template; it returns null before the template is applied, and the caller then
    /// skips that column.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject node)
    {
        if (node is ScrollViewer viewer) return viewer;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var child = FindScrollViewer(VisualTreeHelper.GetChild(node, i));
            if (child != null) return child;
        }
        return null;
    }

    /// <summary>
    /// disposed is set first, so a callback already queued by QueueScroll returns without touching
    /// the cleared lists. The views are detached so they stop listening to the shared source.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        if (changes != null) changes.CollectionChanged -= Changed;
        foreach (var scrollController in scrollControllers) scrollController.Dispose();
        foreach (var list in lists) list.ItemsSource = null;
        foreach (var view in views) view.DetachFromSourceCollection();
        lists.Clear();
        views.Clear();
        headers.Clear();
        headerIcons.Clear();
        scrollControllers.Clear();
        Children.Clear();
    }
}
