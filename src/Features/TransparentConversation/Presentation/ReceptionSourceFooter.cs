/*
 * Shows the latest non-blank content message as one horizontally scrolling line and keeps its tail
 * in view while the text grows. The bound collection and the chosen message are both observed, and
 * every change funnels through UpdateLatest on the UI thread. Each layout change then queues a
 * single deferred scroll to the end. Refresh applies the display mode, colors and design, and
 * Dispose detaches every handler.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ZalreLia.Extensions;
using ZalreLia.Models;

namespace ZalreLia.Features.TransparentConversation.Presentation;

internal sealed class ReceptionSourceFooter : Border, IDisposable
{
    private ObservableCollection<DisplayMessage>? messages;
    private DisplayMessage? latest;
    private bool disposed;
    /// <summary>
    /// Holds the queued scroll so that repeated changes collapse into a single operation.
    /// </summary>
    private DispatcherOperation? pendingFollow;
    private bool mirrorSourceBySpeaker;
    private readonly ScaleTransform sourceMirror;
    private Brush? designAccent;
    private ReceptionDesign receptionDesign;

    public static readonly DependencyProperty SourceMessagesProperty =
        DependencyProperty.Register(
            nameof(SourceMessages),
            typeof(ObservableCollection<DisplayMessage>),
            typeof(ReceptionSourceFooter),
            new PropertyMetadata(null, static (owner, args) =>
                ((ReceptionSourceFooter)owner).Attach(
                    (ObservableCollection<DisplayMessage>?)args.NewValue)));

    public ReceptionSourceFooter()
    {
        sourceMirror = new ScaleTransform();

        ScrollViewer footerScrollViewer = new()
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CanContentScroll = false,
            Focusable = false,
            FlowDirection = FlowDirection.LeftToRight
        };
        SourceScroll = footerScrollViewer;
        SourceText = new TextBlock
        {
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.None,
            VerticalAlignment = VerticalAlignment.Center
        };

        Visibility = Visibility.Collapsed;
        BorderThickness = new Thickness(0, 1, 0, 0);
        BorderBrush = Brushes.Gray;
        Padding = new Thickness(12, 6, 12, 6);
        ToolTip = "最新の原文を1行で表示します。長い文は横スクロールして、認識途中も末尾を表示します。";
        // MinHeight follows the font size through a binding, so later font changes still set the
        // footer's minimum line height.
        SourceText.SetBinding(FrameworkElement.MinHeightProperty, new System.Windows.Data.Binding(nameof(SourceText.FontSize)) { Source = SourceText });
        // The centred origin makes a ScaleX of -1 flip the text in place instead of moving it off
        // the left edge.
        SourceScroll.RenderTransformOrigin = new Point(0.5, 0.5);
        SourceScroll.RenderTransform = sourceMirror;
        SourceScroll.Content = SourceText;
        Child = SourceScroll;
        SourceScroll.ScrollChanged += ScrollExtentChanged;
        SourceText.SizeChanged += TextSizeChanged;
        IsVisibleChanged += FooterVisibilityChanged;
    }

    internal ScrollViewer SourceScroll { get; }
    internal TextBlock SourceText { get; }

    public ObservableCollection<DisplayMessage> SourceMessages
    {
        get => (ObservableCollection<DisplayMessage>)GetValue(SourceMessagesProperty);
        set => SetValue(SourceMessagesProperty, value);
    }

    /// <summary>
    /// Unhooks the previous collection before hooking the new one, so an old collection no longer
    /// updates this footer. A null source clears the line. After Dispose the call is ignored.
    /// </summary>
    internal void Attach(ObservableCollection<DisplayMessage>? source)
    {
        if (disposed) return;
        if (messages is not null) messages.CollectionChanged -= MessagesChanged;
        messages = source;
        if (messages is not null) messages.CollectionChanged += MessagesChanged;
        UpdateLatest();
    }

    internal void Refresh(ReceptionDisplayMode mode, StreammingPanelProperties appearance, ReceptionDesignDefinition? design = null, bool usesSameLanguage = false)
    {
        // This range check depends on the order of the enum members: only modes declared between
        // those two members show the footer.
        bool showWhenOrientationMatches =
            mode >= ReceptionDisplayMode.TranslationWithSourceFooter &&
            mode <= ReceptionDisplayMode.MirrorTranslationWithSourceFooter;
        Visibility = showWhenOrientationMatches ? Visibility.Visible : Visibility.Collapsed;
        // Mirroring applies only in the mirror mode, and only when the two sides use different
        // languages.
        mirrorSourceBySpeaker = mode == ReceptionDisplayMode.MirrorTranslationWithSourceFooter && !usesSameLanguage;
        designAccent = design?.AccentBrush;
        receptionDesign = design?.Id ?? ReceptionDesign.Simple;
        // Decorated designs draw their own divider, so they drop the plain top border and
        // background. They also take 18 of top padding, leaving room for the ornament drawn at y =
        // 8.
        Background = designAccent is null ? appearance.BackgroundBrush : Brushes.Transparent;
        BorderThickness = new Thickness(0, designAccent is null ? 1 : 0, 0, 0);
        Padding = designAccent is null ? new Thickness(12, 6, 12, 6) : new Thickness(12, 18, 12, 8);
        SourceText.Foreground = appearance.TextBrush;
        InvalidateVisual();
        // Calling UpdateLatest again re-applies the mirror scale after the mode change.
        UpdateLatest();
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // For a width of 400 with the classic design, the centre is 200 and the rules run from 12
        // to 186 and from 214 to 388, leaving the gap for the ornament.
        if (designAccent is null || ActualWidth < 60) return;
        double center = ActualWidth / 2;
        double gap = receptionDesign == ReceptionDesign.Navigation ? 24 : 14;
        Pen pen = new(designAccent, 1);
        dc.DrawLine(pen, new Point(12, 8), new Point(center - gap, 8));
        dc.DrawLine(pen, new Point(center + gap, 8), new Point(ActualWidth - 12, 8));
        if (receptionDesign == ReceptionDesign.Navigation)
            ReceptionDesignDecoration.DrawWaves(dc, designAccent!, new Point(center, 8));
        else
            ReceptionDesignDecoration.DrawFlourish(dc, designAccent!, new Point(center, 8), 3);
    }

    private void MessagesChanged(object? sender, NotifyCollectionChangedEventArgs e) => UpdateLatest();
    private void LatestChanged(object? sender, PropertyChangedEventArgs e) => UpdateLatest();
    private void UpdateLatest()
    {
        if (disposed) return;
        if (!Dispatcher.CheckAccess())
        {
            // Collection and property events can arrive off the UI thread, so the update is
            // re-posted to the dispatcher unless it is shutting down.
            if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(UpdateLatest);
            return;
        }

        // The latest message is the last content-type message with non-blank text. An empty or
        // null collection leaves the line blank.
        DisplayMessage? nextLatest = messages?.LastOrDefault(message =>
            message.RemarkType == RemarkTypeEnum.NonRemark &&
            !string.IsNullOrWhiteSpace(message.Content));
        // The footer re-subscribes only when the chosen message changes, so in-place edits to the
        // same message keep flowing through LatestChanged.
        if (!ReferenceEquals(latest, nextLatest))
        {
            if (latest is not null) latest.PropertyChanged -= LatestChanged;
            latest = nextLatest;
            if (latest is not null) latest.PropertyChanged += LatestChanged;
        }

        // NoWrap alone does not stop explicit breaks, so carriage returns, line feeds and the
        // Unicode line and paragraph separators become spaces to keep one line.
        SourceText.Text = DisplayMessageEx.CleanKeyboardEmoji(latest?.Content ?? string.Empty)
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Replace('\u2028', ' ')
            .Replace('\u2029', ' ');
        SourceText.FlowDirection = latest?.IsSourceRightToLeft == true ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        // The text is flipped only for messages marked as reverse-side, and only while mirroring
        // is enabled.
        sourceMirror.ScaleX = mirrorSourceBySpeaker && latest?.IsTransparentConversationReverseSides == true ? -1 : 1;
        QueueFollowTail();
    }

    private void ScrollExtentChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Only extent or viewport width changes trigger a follow. The scroll offset changes caused
        // by following itself are ignored, which avoids a loop.
        if (e.ExtentWidthChange != 0 || e.ViewportWidthChange != 0)
            QueueFollowTail();
    }

    private void TextSizeChanged(object? sender, SizeChangedEventArgs e) => QueueFollowTail();
    private void FooterVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e) => QueueFollowTail();

    private void QueueFollowTail()
    {
        if (disposed || !IsVisible || Dispatcher.HasShutdownStarted) return;
        // A follow that is still pending already covers this change.
        if (pendingFollow is not null &&
            pendingFollow.Status == DispatcherOperationStatus.Pending)
            return;

        // Loaded priority runs after layout, so ScrollableWidth already includes the new text.
        // Right-to-left text scrolls to offset 0, and all other text to the far right.
        pendingFollow = Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            pendingFollow = null;
            if (disposed || !IsVisible) return;
            SourceScroll.ScrollToHorizontalOffset(SourceText.FlowDirection == FlowDirection.RightToLeft ? 0 : SourceScroll.ScrollableWidth);
        });
    }

    public void Dispose()
    {
        disposed = true;
        // Aborting the queued scroll and setting the flag first stops any callback from touching
        // the footer after disposal.
        pendingFollow?.Abort();
        pendingFollow = null;
        SourceScroll.ScrollChanged -= ScrollExtentChanged;
        SourceText.SizeChanged -= TextSizeChanged;
        IsVisibleChanged -= FooterVisibilityChanged;
        if (messages is not null) messages.CollectionChanged -= MessagesChanged;
        if (latest is not null) latest.PropertyChanged -= LatestChanged;
        messages = null;
        latest = null;
        SourceText.Text = string.Empty;
    }
}
