/*
 * Draws a caption string as WPF text with an optional outline, dictionary-match colours,
 * edit-difference colours, an enlarged bold summary title, a speech highlight and ruby readings;
 * in vertical mode it draws right-to-left columns of glyph tokens instead. A text change goes
 * through RequestRuby and a 120 ms timer to an asynchronous JapaneseRubyReader call. The result
 * becomes a snapshot (rubyDisplayText, rubySpans) that RubyText exposes, so body text and readings
 * change together. Measure and arrange set the wrap width on the cached FormattedText, and render
 * then builds the outline geometry and ruby drawing from it. Property callbacks drop the
 * per-instance caches; static caches are shared by all instances under locks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Speech.Text;
using System.Text;
using TextFormatting = System.Windows.Media.TextFormatting;

namespace ZalreLia.Controls;

/// <summary>
/// Content written between the element's XAML tags is assigned to Text.
/// </summary>
[System.Windows.Markup.ContentProperty("Text")]
public class OutlinedTextBlock : FrameworkElement
{
    /// <summary>
    /// Budget for the shared body-geometry cache: at most 16 entries, 4096 key-text characters and
    /// 180000 estimated geometry units in total. Insertion evicts the oldest entries until all
    /// three limits hold.
    /// </summary>
    private const int BodyEntryLimit = 16, BodyCharacterLimit = 4096, BodyUnitLimit = 180000;

    /// <summary>
    /// A single lock guards both static layout caches, their order queues and their running totals,
    /// because instances on different dispatcher threads can reach them.
    /// </summary>
    private static readonly object RubyLayoutGate = new();
    /// <summary>
    /// Maps a complete layout description to frozen outline geometry, so controls showing the same
    /// caption with the same settings reuse one BuildGeometry result.
    /// </summary>
    private static readonly Dictionary<RubyLayoutKey, RubyBodyGeometry> BodyCache = new();
    /// <summary>
    /// Insertion order of BodyCache keys. A cache hit does not reorder it, so eviction is
    /// first-in-first-out rather than least-recently-used.
    /// </summary>
    private static readonly Queue<RubyLayoutKey> BodyOrder = new();
    /// <summary>
    /// Running totals of Units and key-text length over every BodyCache entry, updated in step with
    /// each add and remove.
    /// </summary>
    private static int bodyUnits, bodyCharacters;
    private static long bodyHits, bodyMisses, placementHits, placementMisses;
    /// <summary>
    /// Maps a layout plus reading signature to computed ruby rectangles. It holds at most 64
    /// entries and 32768 characters of layout text plus signature.
    /// </summary>
    private static readonly Dictionary<RubyPlacementKey, RubyPlacement[]> PlacementCache = new();
    /// <summary>
    /// Insertion order for PlacementCache, evicted oldest first like BodyOrder.
    /// </summary>
    private static readonly Queue<RubyPlacementKey> PlacementOrder = new();
    private static int placementCharacters;

    /// <summary>
    /// Every value that can change line breaking or glyph positions for the horizontal body, so
    /// record-struct equality means the same geometry. Formatting DPI is the one the FormattedText
    /// was built with and display DPI is the current one; both are kept because they can differ
    /// until the text is rebuilt.
    /// </summary>
    private readonly record struct RubyLayoutKey(
        string Text, string Family, string FamilyUri, FontStyle Style, FontWeight Weight, FontStretch Stretch,
        double Size, string Culture, double FormattingDpi, double DisplayDpi, double Width, double Height,
        double LineHeight, int LineCount, TextAlignment Alignment, TextTrimming Trimming,
        FlowDirection Direction, double Inset, double RubyHeight);
    /// <summary>
    /// Readings is the string from BuildRubyReadingSignature, so equal keys mean the same text
    /// layout and the same span readings.
    /// </summary>
    private readonly record struct RubyPlacementKey(RubyLayoutKey Layout, string Readings);
    /// <summary>
    /// One ruby fragment: the reading text to draw and the rectangle of the body characters it sits
    /// above, in control coordinates.
    /// </summary>
    private sealed record RubyPlacement(string Reading, Rect Bounds);
    /// <summary>
    /// Units is the GetGeometryUnits estimate charged against BodyUnitLimit while the entry is
    /// cached.
    /// </summary>
    private sealed record RubyBodyGeometry(Geometry Geometry, int Units);

    /// <summary>
    /// One enabled dictionary word: a compiled case-insensitive regex and its colour. A null Brush
    /// falls back to Fill when colouring.
    /// </summary>
    private sealed class HighlightRule
    {
        public Regex Regex { get; init; }
        public Brush Brush { get; init; }
    }

    /// <summary>
    /// Fill is also the default text brush baked into the FormattedText, so OnFillChanged drops the
    /// cached text and drawings; the metadata flags request the new measure and render.
    /// </summary>
    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(Brushes.Black,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure,
                            OnFillChanged));

    public Brush Fill
    {
        get { return (Brush)GetValue(FillProperty); }
        set { SetValue(FillProperty, value); }
    }

    /// <summary>
    /// Changing Stroke rebuilds the pen through UpdatePen, which also drops the outline geometry
    /// and the ruby drawing that was built with the old pen.
    /// </summary>
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(Brushes.Black,
                FrameworkPropertyMetadataOptions.AffectsRender, StrokePropertyChangedCallback));

    public Brush Stroke
    {
        get { return (Brush)GetValue(StrokeProperty); }
        set { SetValue(StrokeProperty, value); }
    }

    /// <summary>
    /// StrokeThickness also sets the layout inset: half of it is added on each side of the text
    /// (see GetStrokeInset).
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(1.0,
                FrameworkPropertyMetadataOptions.AffectsRender, StrokePropertyChangedCallback));

    public double StrokeThickness
    {
        get { return (double)GetValue(StrokeThicknessProperty); }
        set { SetValue(StrokeThicknessProperty, value); }
    }

    /// <summary>
    /// Font properties reuse the TextElement inherited properties. Their callback restyles the
    /// existing FormattedText in place instead of recreating it.
    /// </summary>
    public static readonly DependencyProperty FontFamilyProperty =
            TextElement.FontFamilyProperty.AddOwner(
                typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextUpdated));

    public FontFamily FontFamily
    {
        get { return (FontFamily)GetValue(FontFamilyProperty); }
        set { SetValue(FontFamilyProperty, value); }
    }

    public static readonly DependencyProperty FontSizeProperty =
        TextElement.FontSizeProperty.AddOwner(
            typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextUpdated));

    [System.ComponentModel.TypeConverter(typeof(FontSizeConverter))]
    public double FontSize
    {
        get { return (double)GetValue(FontSizeProperty); }
        set { SetValue(FontSizeProperty, value); }
    }

    public static readonly DependencyProperty FontStretchProperty =
        TextElement.FontStretchProperty.AddOwner(
            typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextUpdated));

    public FontStretch FontStretch
    {
        get { return (FontStretch)GetValue(FontStretchProperty); }
        set { SetValue(FontStretchProperty, value); }
    }

    public static readonly DependencyProperty FontStyleProperty =
        TextElement.FontStyleProperty.AddOwner(
            typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextUpdated));

    public FontStyle FontStyle
    {
        get { return (FontStyle)GetValue(FontStyleProperty); }
        set { SetValue(FontStyleProperty, value); }
    }

    public static readonly DependencyProperty FontWeightProperty =
        TextElement.FontWeightProperty.AddOwner(
            typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextUpdated));

    public FontWeight FontWeight
    {
        get { return (FontWeight)GetValue(FontWeightProperty); }
        set { SetValue(FontWeightProperty, value); }
    }

    public static readonly DependencyProperty RemarkIDProperty =
        DependencyProperty.Register(nameof(RemarkID), typeof(int),
            typeof(OutlinedTextBlock));

    public int RemarkID
    {
        get { return (int)GetValue(RemarkIDProperty); }
        set { SetValue(RemarkIDProperty, value); }
    }

    /// <summary>
    /// When true and EditBaseText is set, characters of the shown text that differ from
    /// EditBaseText get a contrasting colour while the FormattedText is built.
    /// </summary>
    public static readonly DependencyProperty EditRemarkProperty =
        DependencyProperty.Register(nameof(EditRemark), typeof(bool),
            typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextInvalidated));

    public bool EditRemark
    {
        get { return (bool)GetValue(EditRemarkProperty); }
        set { SetValue(EditRemarkProperty, value); }
    }

    /// <summary>
    /// A new base text recreates the formatted text so the difference colours are recomputed.
    /// </summary>
    public static readonly DependencyProperty EditBaseTextProperty =
        DependencyProperty.Register(nameof(EditBaseText), typeof(string),
            typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextInvalidated));


    public string EditBaseText
    {
        get { return (string)GetValue(EditBaseTextProperty); }
        set { SetValue(EditBaseTextProperty, value); }
    }

    /// <summary>
    /// Text changes go through OnFormattedTextInvalidated, which may keep the current rendering
    /// until ruby readings for the new text arrive.
    /// </summary>
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string),
            typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextInvalidated));

    public string Text
    {
        get { return (string)GetValue(TextProperty); }
        set { SetValue(TextProperty, value); }
    }

    public static readonly DependencyProperty TextAlignmentProperty =
        DependencyProperty.Register(nameof(TextAlignment), typeof(TextAlignment),
            typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextUpdated));

    public TextAlignment TextAlignment
    {
        get { return (TextAlignment)GetValue(TextAlignmentProperty); }
        set { SetValue(TextAlignmentProperty, value); }
    }

    /// <summary>
    /// Flow direction is a constructor argument of FormattedText, so a change must recreate it
    /// instead of updating it in place.
    /// </summary>
    public static readonly DependencyProperty TextFlowDirectionProperty =
        DependencyProperty.Register(nameof(TextFlowDirection), typeof(FlowDirection),
            typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(FlowDirection.LeftToRight, OnFormattedTextInvalidated));

    public FlowDirection TextFlowDirection
    {
        get { return (FlowDirection)GetValue(TextFlowDirectionProperty); }
        set { SetValue(TextFlowDirectionProperty, value); }
    }

    public static readonly DependencyProperty TextDecorationsProperty =
        DependencyProperty.Register(nameof(TextDecorations), typeof(TextDecorationCollection),
            typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextUpdated));

    public TextDecorationCollection TextDecorations
    {
        get { return (TextDecorationCollection)GetValue(TextDecorationsProperty); }
        set { SetValue(TextDecorationsProperty, value); }
    }

    public static readonly DependencyProperty TextTrimmingProperty =
        DependencyProperty.Register(nameof(TextTrimming), typeof(TextTrimming),
            typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(OnFormattedTextUpdated));

    public TextTrimming TextTrimming
    {
        get { return (TextTrimming)GetValue(TextTrimmingProperty); }
        set { SetValue(TextTrimmingProperty, value); }
    }

    /// <summary>
    /// The default WrapWithOverflow is mapped by UpdateFormattedText to a one-line limit; any other
    /// value allows unlimited lines that wrap at the measured width.
    /// </summary>
    public static readonly DependencyProperty TextWrappingProperty =
        DependencyProperty.Register(nameof(TextWrapping), typeof(TextWrapping),
            typeof(OutlinedTextBlock), new FrameworkPropertyMetadata(TextWrapping.WrapWithOverflow, OnFormattedTextUpdated));

    public TextWrapping TextWrapping
    {
        get { return (TextWrapping)GetValue(TextWrappingProperty); }
        set { SetValue(TextWrappingProperty, value); }
    }

    /// <summary>
    /// Built once in the constructor from the global dictionary. Later dictionary edits reach only
    /// instances created afterwards.
    /// </summary>
    private readonly List<HighlightRule> highlightRules = new();
    private string tempText = "";
    /// <summary>
    /// Reading spans for rubyDisplayText. Start and Length index into that string, not necessarily
    /// into the current Text.
    /// </summary>
    private RubySpan[] rubySpans = [];
    /// <summary>
    /// Compact key of the current spans used by the placement cache and the vertical layout key. It
    /// is null when the text or span count is too large, which sends ruby drawing to the uncached
    /// path.
    /// </summary>
    private string rubyReadingSignature = string.Empty;
    /// <summary>
    /// Delay before a reading request. RequestRuby only starts the timer when it is idle, so a
    /// burst of text changes produces one read, made with whatever Text holds when the tick fires.
    /// </summary>
    private readonly DispatcherTimer rubyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
    /// <summary>
    /// Lazily created by EnsureFormattedText and set to null by every change that needs a rebuild;
    /// most other caches are derived from it.
    /// </summary>
    private FormattedText _FormattedText;
    /// <summary>
    /// Culture name and DPI captured when _FormattedText was created. They go into RubyLayoutKey so
    /// cached geometry is never matched against a text formatted under other settings.
    /// </summary>
    private string formattedCultureName;
    private double formattedPixelsPerDip;
    private Geometry _TextGeometry;
    /// <summary>
    /// Last layout key rendered without an outline. In that path _TextGeometry is not rebuilt, so
    /// this key is what detects a layout change that makes the ruby drawing stale.
    /// </summary>
    private RubyLayoutKey? directRubyLayout;
    /// <summary>
    /// Inputs of the last first-line measurement; flagRelativeCenter is reused while the same
    /// FormattedText instance, wrap width and line height are in place.
    /// </summary>
    private FormattedText flagMetricText;
    private double flagMetricWidth, flagMetricLineHeight, flagRelativeCenter;
    /// <summary>
    /// Text whose readings are in rubySpans. While ruby is enabled RubyText shows this instead of
    /// Text, so a caption is not displayed with readings that belong to another string.
    /// </summary>
    private string rubyDisplayText;
    /// <summary>
    /// Incremented whenever an in-flight reading becomes stale (unload, data-context change,
    /// configuration change, ruby disabled). The timer handler discards a result whose captured
    /// generation no longer matches.
    /// </summary>
    private int rubyGeneration;
    /// <summary>
    /// Text last handed to the reader. RequestRuby does not schedule another read for the same
    /// string.
    /// </summary>
    private string rubyRequestedText;
    /// <summary>
    /// rubyPending is true while a read is awaited; rubyLoaded is true between Loaded and Unloaded,
    /// and only then are results accepted and the timer started.
    /// </summary>
    private bool rubyPending, rubyLoaded;
    /// <summary>
    /// Source for the read in flight. It is cleared only by the read that owns it, so a newer
    /// read's source is never nulled by an older one finishing.
    /// </summary>
    private System.Threading.CancellationTokenSource rubyCancellation;
    /// <summary>
    /// Cached ruby drawing, with the outline geometry and Fill instance it was built against;
    /// EnsureRubyDrawing rebuilds it when either reference differs.
    /// </summary>
    private DrawingGroup rubyDrawing;
    private Geometry rubyBaseGeometry;
    private Brush rubyFill;
    /// <summary>
    /// ThreadStatic gives each UI thread its own formatter, created on first use and disposed when
    /// that thread's dispatcher shuts down.
    /// </summary>
    [ThreadStatic]
    private static TextFormatting.TextFormatter rubyPositionFormatter;

    /// <summary>
    /// Wires the ruby lifecycle events, creates the pen before any render can use it, and compiles
    /// one highlight rule per enabled non-blank dictionary word. A word whose pattern does not
    /// compile is skipped; an unparsable colour leaves the rule with a null brush, so matches use
    /// Fill.
    /// </summary>
    public OutlinedTextBlock()
    {
        InitializeRuby();
        UpdatePen();
        // Gives each instance its own decoration collection; the callback this raises does nothing
        // to the text yet, because no FormattedText exists.
        TextDecorations = new TextDecorationCollection();
        try
        {
            foreach (var item in AppConfig.totalDictionary.dictionaryGroup.dictionary)
            {
                if (item.enable && !string.IsNullOrWhiteSpace(item.word))
                {
                    var regex = GetOrCreateRegex(item.word);
                    if (regex != null)
                        highlightRules.Add(new HighlightRule { Regex = regex, Brush = GetOrCreateBrush(item.color) });
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure while reading the dictionary is logged, and the control works with the
            // rules added before the failure.
            ClsLog.Error(ex);
        }
    }

    /// <summary>
    /// Rebuilds the outline pen from Stroke and StrokeThickness. Round caps and joins stop sharp
    /// glyph corners from producing long spikes at large thicknesses.
    /// </summary>
    private void UpdatePen()
    {
        _Pen = new Pen(Stroke, StrokeThickness)
        {
            DashCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
        };
        // Both caches embed the pen: the outline geometry origin depends on the inset, and the
        // ruby gap and halo depend on the thickness.
        _TextGeometry = null;
        rubyDrawing = null;
        verticalLayout = null;

        // The stroke inset is part of the desired size, so a thickness change needs a new measure
        // as well as a redraw.
        InvalidateMeasure();
        InvalidateVisual();
    }

    private Pen _Pen;

    private static void StrokePropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
    {
        (dependencyObject as OutlinedTextBlock)?.UpdatePen();
    }

    /// <summary>
    /// Draws in a fixed order: outline behind the fill text so the fill covers the stroke's inner
    /// half, then the speech highlight over both, then ruby readings on top. Clip and transform
    /// pushes are popped in reverse order at the end.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        if (IsVertical)
        {
            RenderVertical(drawingContext);
            return;
        }

        EnsureFormattedText();

        var strokeInset = GetStrokeInset();
        // When ruby space makes the content taller than the arranged height, drawing is clipped
        // vertically. The clip is wide enough in x that only the height limits it.
        var clipRuby = RubyEnabled && GetHorizontalTextHeight() > RenderSize.Height + 0.5;
        if (clipRuby)
            drawingContext.PushClip(new RectangleGeometry(
                new Rect(-MaximumTextExtent, 0, MaximumTextExtent * 2, Math.Max(0, RenderSize.Height))));
        // With TrimLinePadding the drawing is moved up by the ink top, so empty line padding above
        // the first ink is not shown. For example, an ink top of 6 shifts everything up 6 units.
        var textTop = GetHorizontalTextTop();
        if (TrimLinePadding)
            drawingContext.PushTransform(new TranslateTransform(0, -textTop));

        // A thickness of exactly 0.01 is treated as no outline here and in GetStrokeInset, so no
        // geometry is built and the inset is zero.
        if (_Pen?.Thickness > 0 && _Pen.Thickness != 0.01)
        {
            EnsureGeometry();

            drawingContext.DrawGeometry(null, _Pen, _TextGeometry);
        }
        else if (RubyHeight > 0)
        {
            // Without an outline nothing replaces _TextGeometry, so the ruby drawing is discarded
            // whenever the layout key differs from the one last rendered.
            var layout = GetRubyLayoutKey(strokeInset);
            if (directRubyLayout != layout) rubyDrawing = null;
            directRubyLayout = layout;
        }
        // The body is offset down by RubyHeight, leaving a band above the first line where
        // DrawRuby places readings.
        drawingContext.DrawText(_FormattedText, new Point(strokeInset, strokeInset + RubyHeight));

        DrawSpeechHighlight(drawingContext, strokeInset);
        DrawRuby(drawingContext);

        if (TrimLinePadding)
            drawingContext.Pop();
        if (clipRuby)
            drawingContext.Pop();
    }

    /// <summary>
    /// Horizontal measure: wraps at the available width minus the outline on both sides, removes
    /// the height cap, publishes RubyContentOffset and the first-line centre, and reports the
    /// rounded-up size. For example, width 300 with a 4-unit stroke (inset 2) wraps at 296.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        if (IsVertical)
            return MeasureVertical(availableSize);

        EnsureFormattedText();

        var strokeInset = GetStrokeInset();
        // An infinite available width falls back to ActualWidth through GetTextExtent, so a
        // previously arranged width keeps the text wrapping.
        var textWidth = GetTextExtent(SubtractStrokeInsets(availableSize.Width, strokeInset), SubtractStrokeInsets(ActualWidth, strokeInset));

        if (Math.Abs(_FormattedText.MaxTextWidth - textWidth) > 0.01)
        {
            // Measure and arrange normally request the same width. An explicit MaxTextWidth
            // change does not invalidate the formatted text, so its outline geometry must be
            // regenerated before the next render.
            _TextGeometry = null;
        }

        _FormattedText.MaxTextWidth = textWidth;
        // Line-count limits come from MaxLineCount; the height is left effectively unbounded so
        // lines are not dropped for lack of height.
        _FormattedText.MaxTextHeight = MaximumTextExtent;
        // Must run after MaxTextWidth is set, because the offset depends on the wrapped ink
        // bounds.
        SetValue(RubyContentOffsetPropertyKey, GetRubyIconOffset());

        UpdateFirstLineCenter();

        // Rounded up to whole units so the outline and ruby band are not cut off by layout
        // rounding.
        return new Size(Math.Ceiling(_FormattedText.Width + strokeInset * 2), Math.Ceiling(GetHorizontalTextHeight()));
    }

    private const double MaximumTextExtent = 3579139;
    private const double MinimumTextExtent = 0.0001;

    /// <summary>
    /// Rewraps at the final width, which may differ from the measured one, and always discards the
    /// outline geometry because it was built for the old width.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        if (IsVertical)
            return ArrangeVertical(finalSize);

        EnsureFormattedText();

        var strokeInset = GetStrokeInset();
        var oldWidth = _FormattedText.MaxTextWidth;
        _FormattedText.MaxTextWidth = GetTextExtent(
            SubtractStrokeInsets(finalSize.Width, strokeInset), SubtractStrokeInsets(ActualWidth, strokeInset));
        _FormattedText.MaxTextHeight = MaximumTextExtent;
        UpdateFirstLineCenter();

        // Unconditional here: even an unchanged width leaves the geometry to be rebuilt lazily on
        // the next render.
        _TextGeometry = null;

        // Arrange may use a different width than measurement. A multi-line result affects the
        // reserved ruby space and therefore requires a new desired size.
        if (RubyEnabled &&
            Math.Abs(oldWidth - _FormattedText.MaxTextWidth) > 0.01 &&
            GetHorizontalTextHeight() > finalSize.Height + 0.5)
        {
            InvalidateMeasure();
        }

        return finalSize;
    }

    /// <summary>
    /// Only a width change can change wrapping; height changes leave the layout as it is.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);

        if (!sizeInfo.WidthChanged)
            return;

        _TextGeometry = null;

        // Vertical layout reads the width during arrange and render itself, so only horizontal
        // text needs a new measure.
        if (!IsVertical)
            InvalidateMeasure();

        InvalidateVisual();
    }

    /// <summary>
    /// Every cache that contains DPI-dependent glyph positions is dropped here.
    /// </summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);

        // Recreate the source formatted text so its PixelsPerDip matches the new monitor DPI.
        _FormattedText = null;
        _TextGeometry = null;
        rubyDrawing = null;

        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Turns a layout width into a usable wrap width. For example, Infinity with ActualWidth 250
    /// gives 250, Infinity with ActualWidth 0 gives MaximumTextExtent, and 0 or a negative width
    /// gives 0.0001.
    /// </summary>
    private static double GetTextExtent(double availableExtent, double actualExtent)
    {
        // A TextBlock inside a stretched horizontal StackPanel may receive Infinity.
        // Falling back to the rendered width preserves wrapping in that layout.
        var extent = availableExtent;
        if (double.IsNaN(extent) || double.IsInfinity(extent))
            extent = actualExtent > 0 ? actualExtent : MaximumTextExtent;

        return Math.Max(MinimumTextExtent, Math.Min(MaximumTextExtent, extent));
    }

    /// <summary>
    /// A pen straddles the glyph outline, so half its thickness sticks out on each side. For
    /// example, thickness 3 gives an inset of 1.5, while 0.01, NaN or infinity give 0.
    /// </summary>
    private double GetStrokeInset()
    {
        var thickness = _Pen?.Thickness ?? 0;
        if (double.IsNaN(thickness) || double.IsInfinity(thickness))
            return 0;

        return thickness == 0.01 ? 0 : Math.Max(0, thickness / 2);
    }

    /// <summary>
    /// Non-finite widths pass through unchanged so GetTextExtent can apply its fallback. Finite
    /// ones lose both insets and stop at zero, so 100 with inset 1.5 gives 97, and 2 with inset 1.5
    /// gives 0.
    /// </summary>
    private static double SubtractStrokeInsets(double extent, double strokeInset)
    {
        if (double.IsNaN(extent) || double.IsInfinity(extent))
            return extent;

        return Math.Max(0, extent - strokeInset * 2);
    }

    /// <summary>
    /// Drops rather than restyles the text because Fill is the constructor brush and the fallback
    /// for dictionary matches. The ruby drawing also uses Fill and is dropped.
    /// </summary>
    private static void OnFillChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        var textBlock = (OutlinedTextBlock)dependencyObject;
        textBlock._FormattedText = null;
        textBlock._TextGeometry = null;
        textBlock.rubyDrawing = null;
        textBlock.verticalLayout = null;
    }

    /// <summary>
    /// Called for changes that need the FormattedText recreated. RequestRuby runs first because it
    /// may replace the snapshot at once, for example when ruby is off or the text has no ruby
    /// target.
    /// </summary>
    private static void OnFormattedTextInvalidated(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        var textBlock = (OutlinedTextBlock)dependencyObject;
        if (textBlock._FormattedText != null && !string.IsNullOrEmpty(textBlock._FormattedText.Text) && !string.Equals(textBlock._FormattedText.Text, textBlock.Text))
        {
            textBlock.tempText = textBlock._FormattedText.Text;
        }
        // A Text change whose formatted text still equals RubyText keeps the current rendering.
        // While ruby is on, RubyText keeps showing the old snapshot until the new readings arrive,
        // so the old caption stays on screen meanwhile.
        textBlock.RequestRuby();
        if (e.Property == TextProperty)
        {
            if (textBlock._FormattedText?.Text == textBlock.RubyText)
                return;
        }

        // Other properties, and Text changes that alter RubyText, always recreate the text and
        // outline.
        textBlock._FormattedText = null;
        textBlock._TextGeometry = null;

        textBlock.InvalidateMeasure();
        textBlock.InvalidateVisual();
    }

    /// <summary>
    /// Applies font, alignment, trimming, decoration and wrapping changes to the existing
    /// FormattedText without recreating it, and discards the vertical layout so it is rebuilt with
    /// the new values.
    /// </summary>
    private static void OnFormattedTextUpdated(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        var textBlock = (OutlinedTextBlock)dependencyObject;
        textBlock.verticalLayout = null;
        textBlock.flagMetricText = null;
        textBlock.UpdateFormattedText();
        textBlock._TextGeometry = null;
        textBlock.InvalidateMeasure();
        textBlock.InvalidateVisual();
    }

    /// <summary>
    /// Builds the formatted text for RubyText in a fixed order: dictionary colours, then
    /// edit-difference colours (which override them), then UpdateFormattedText's whole-text font
    /// settings, then summary-title styling. The title styling must come last, because
    /// UpdateFormattedText sets size and weight over the whole range.
    /// </summary>
    private void EnsureFormattedText()
    {
        if (_FormattedText != null)
            return;

        var text = RubyText;
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var fill = Fill ?? Brushes.Black;

        // Recorded so the layout key describes the conditions this text was built under, even if
        // culture or DPI change later.
        formattedCultureName = CultureInfo.CurrentUICulture.Name;
        formattedPixelsPerDip = pixelsPerDip;

        _FormattedText = new FormattedText(
                text,
                CultureInfo.CurrentUICulture,
                TextFlowDirection,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
                FontSize,
                fill,
                pixelsPerDip);

        // Every match of every rule is coloured; when rules overlap, the rule added later wins
        // because its brush is set last.
        foreach (var highlightRule in highlightRules)
        {
            try
            {
                foreach (var match in highlightRule.Regex.Matches(text).Cast<Match>().ToArray())
                {
                    _FormattedText.SetForegroundBrush(
                        highlightRule.Brush ?? fill,
                        match.Index,
                        match.Length);
                }
            }
            catch (RegexMatchTimeoutException)
            {
                // On a match timeout the whole text goes back to Fill and the remaining rules are
                // skipped, so colours from earlier rules are lost too.
                _FormattedText.SetForegroundBrush(fill);
                break;
            }
        }

        // Characters reported by the LCS helper as differing from EditBaseText are coloured one at
        // a time.
        if (EditBaseText != null && EditRemark)
        {
            var lCS = new LCS();
            var oldText = EditBaseText;
            var newText = text;
            var lcs = lCS.FindLCS(oldText, newText);
            var list = lCS.GetDiffIndexesInNewText(lcs, oldText, newText, oldText.Length, newText.Length);
            var brush = Brushes.Orange;
            // Brushes are compared by string form, so a solid orange Fill switches the marks to
            // green and they stay distinguishable.
            if (string.Equals(fill.ToString(), Brushes.Orange.ToString(), StringComparison.Ordinal))
                brush = Brushes.Green;
            foreach (var index in list)
            {
                _FormattedText.SetForegroundBrush(brush, index, 1);
            }
        }

        // Also sets the configured line height, which GetConfiguredLineHeight measures using this
        // same FormattedText.
        UpdateFormattedText();

        var summaryPrefix = FindSummaryTitlePrefix(text);
        if (!string.IsNullOrEmpty(summaryPrefix))
        {
            // Only the first case-insensitive occurrence of the first matching prefix is enlarged
            // by 3 units and made bold.
            var titleStart = text.IndexOf(summaryPrefix, StringComparison.OrdinalIgnoreCase);
            if (titleStart >= 0)
            {
                _FormattedText.SetFontSize(FontSize + 3, titleStart, summaryPrefix.Length);
                _FormattedText.SetFontWeight(FontWeights.Bold, titleStart, summaryPrefix.Length);
            }
        }
    }

    /// <summary>
    /// Copies wrapping, alignment, trimming, font and line-height settings onto the existing
    /// FormattedText; a null text is left for EnsureFormattedText to build.
    /// </summary>
    private void UpdateFormattedText()
    {
        if (_FormattedText == null)
            return;

        _FormattedText.MaxLineCount = TextWrapping == TextWrapping.WrapWithOverflow ? 1 : int.MaxValue;
        // Under right-to-left flow, Left and Right are swapped before being applied; Center and
        // Justify pass through unchanged.
        if (TextFlowDirection == FlowDirection.RightToLeft)
        {
            _FormattedText.TextAlignment = TextAlignment switch
            {
                TextAlignment.Left => TextAlignment.Right,
                TextAlignment.Right => TextAlignment.Left,
                _ => TextAlignment,
            };
        }
        else
        {
            _FormattedText.TextAlignment = TextAlignment;
        }

        _FormattedText.Trimming = TextTrimming;
        _FormattedText.SetFontSize(FontSize);
        _FormattedText.SetFontStyle(FontStyle);
        _FormattedText.SetFontWeight(FontWeight);
        _FormattedText.SetFontFamily(FontFamily);
        _FormattedText.SetFontStretch(FontStretch);
        _FormattedText.SetTextDecorations(TextDecorations);
        // Zero, the value returned whenever there is no ruby and no finite gap limit, keeps the
        // font's own line spacing.
        _FormattedText.LineHeight = GetConfiguredLineHeight();
    }

    // These values are intentionally finite. Passing PositiveInfinity to FormattedText.BuildGeometry
    // causes a hot loop inside WPF FormattedTextSymbols.
    private void EnsureGeometry()
    {
        if (_TextGeometry != null)
            return;

        EnsureFormattedText();

        var strokeInset = GetStrokeInset();

        // Uses the same origin as DrawText in OnRender, so the outline lines up with the filled
        // glyphs.
        _TextGeometry = GetRubyBodyGeometry(strokeInset);
    }

    /// <summary>
    /// Layouts can be cached only when the key describes them fully: decorations and summary-title
    /// styling are not in RubyLayoutKey, so text using them always gets fresh geometry and
    /// placements. Texts over 1024 characters are also excluded.
    /// </summary>
    private bool CanCacheRubyLayout() => RubyEnabled &&
        RubyHeight > 0 &&
        RubyText.Length <= 1024 &&
        (TextDecorations == null || TextDecorations.Count == 0) &&
        string.IsNullOrEmpty(FindSummaryTitlePrefix(RubyText));

    /// <summary>
    /// Requires _FormattedText; wrap width, line height, line count, alignment and trimming are
    /// read from it, so the key reflects the last measure or arrange.
    /// </summary>
    private RubyLayoutKey GetRubyLayoutKey(double inset) => new(
        _FormattedText.Text, FontFamily.Source, FontFamily.BaseUri?.ToString(), FontStyle, FontWeight,
        FontStretch, FontSize, formattedCultureName, formattedPixelsPerDip,
        VisualTreeHelper.GetDpi(this).PixelsPerDip, _FormattedText.MaxTextWidth,
        _FormattedText.MaxTextHeight, _FormattedText.LineHeight, _FormattedText.MaxLineCount,
        _FormattedText.TextAlignment, _FormattedText.Trimming, TextFlowDirection, inset, RubyHeight);

    /// <summary>
    /// Returns the outline geometry of the body, shared through BodyCache when the layout is
    /// cacheable. Lookup and insertion happen under the lock, but BuildGeometry runs outside it, so
    /// two callers can build the same key and the second insert yields to the first.
    /// </summary>
    private Geometry GetRubyBodyGeometry(double inset)
    {
        if (!CanCacheRubyLayout())
            return _FormattedText.BuildGeometry(new Point(inset, inset + RubyHeight));

        var key = GetRubyLayoutKey(inset);
        lock (RubyLayoutGate)
        {
            if (BodyCache.TryGetValue(key, out var cached))
            {
                bodyHits++;
                return cached.Geometry;
            }
            bodyMisses++;
        }

        var geometry = _FormattedText.BuildGeometry(new Point(inset, inset + RubyHeight));
        // Only frozen geometry is stored, since a frozen Freezable can be shared across instances
        // and threads.
        if (!geometry.CanFreeze)
            return geometry;

        geometry.Freeze();

        // Estimate the retained path work before it can enter the cache.
        // A huge uncacheable geometry is rendered but cannot evict the small bank.
        var units = GetGeometryUnits(geometry);
        // Large geometry is still returned but never stored, so it cannot push many small entries
        // out of the cache.
        if (units > 16384 || key.Text.Length > 512)
            return geometry;

        lock (RubyLayoutGate)
        {
            // Another caller may have stored this key while the geometry was being built; the
            // stored instance is returned so all users share it.
            if (BodyCache.TryGetValue(key, out var cached))
                return cached.Geometry;

            // The new entry is at most 16384 units and 512 characters, both below the limits, so
            // this loop always stops before the queue runs empty.
            while (BodyCache.Count >= BodyEntryLimit ||
                   bodyCharacters + key.Text.Length > BodyCharacterLimit ||
                   bodyUnits + units > BodyUnitLimit)
            {
                var remove = BodyOrder.Dequeue();
                bodyUnits -= BodyCache[remove].Units;
                BodyCache.Remove(remove);
                bodyCharacters -= remove.Text.Length;
            }
            BodyCache.Add(key, new RubyBodyGeometry(geometry, units));
            BodyOrder.Enqueue(key);
            bodyCharacters += key.Text.Length;
            bodyUnits += units;
        }

        return geometry;
    }

    /// <summary>
    /// Estimates the stored size of a geometry by counting points. For example, one figure holding
    /// three line segments and one Bezier gives 1 + 2 + 3×2 + 4 = 13. Counting stops as soon as the
    /// total passes 16384, the largest size the cache accepts.
    /// </summary>
    private static int GetGeometryUnits(Geometry geometry)
    {
        var units = 1;
        // A non-identity transform counts one extra unit.
        if (geometry.Transform != null && !geometry.Transform.Value.IsIdentity)
            units++;

        if (geometry is GeometryGroup group)
        {
            foreach (var child in group.Children)
            {
                units += GetGeometryUnits(child);
                if (units > 16384)
                    return units;
            }
            return units;
        }

        // Any geometry other than a group or path returns 16385, just over the cache threshold, so
        // such geometry is never cached.
        if (geometry is not PathGeometry path)
            return 16385;

        foreach (var figure in path.Figures)
        {
            units += 2;
            foreach (var segment in figure.Segments)
            {
                // Each segment costs roughly one unit per stored point plus one; an unknown
                // segment type returns the over-threshold value.
                units += segment switch
                {
                    LineSegment => 2,
                    BezierSegment => 4,
                    QuadraticBezierSegment => 3,
                    ArcSegment => 6,
                    PolyLineSegment line => 1 + line.Points.Count,
                    PolyBezierSegment beziers => 1 + beziers.Points.Count,
                    PolyQuadraticBezierSegment beziers => 1 + beziers.Points.Count,
                    _ => 16385,
                };
                if (units > 16384)
                    return units;
            }
        }
        return units;
    }

    /// <summary>
    /// Shared by all instances so a dictionary word is compiled once per process. Patterns are
    /// matched ordinally and colour strings case-insensitively; both caches use CacheLock.
    /// </summary>
    private static readonly Dictionary<string, Regex> RegexCache = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Brush> BrushCache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object CacheLock = new();
    /// <summary>
    /// Localized summary headings. FindSummaryTitlePrefix returns the first entry found anywhere in
    /// the text, so the order of this list decides which prefix wins when several occur.
    /// </summary>
    private static readonly string[] SummaryTitlePrefixes =
    [
        "AI要約結果",
        "AI Summary Result",
        "AI摘要结果",
        "Kết quả tóm tắt AI",
        "Resultado do resumo de IA",
        "Resultado del resumen de IA",
        "AI 요약 결과",
        "KI-Zusammenfassungs-Ergebnis",
        "Résultat du résumé IA",
        "Risultato del riepilogo AI",
        "Результат підсумку ШІ",
        "Keputusan Ringkasan AI",
        "ຜົນສະຫຼຸບຂອງ AI",
        "Yapay Zeka Özet Sonucu",
        "AI Buod na Resulta",
        "AI संक्षेप परिणाम",
        "Hasil Ringkasan AI",
        "ผลสรุปของ AI",
        "AI အနှစ်ချုပ်ရလဒ်",
        "AI xulosasi natijasi",
        "AI සාරාංශය ප්‍රතිඵලය",
        "លទ្ធផលសង្ខេប AI",
        "AI摘要結果",
        "AI-yhteenvedon tulos",
        "Výsledek shrnutí AI",
        "AI-resuméresultat",
        "Результат сводки ИИ",
    ];

    /// <summary>
    /// A pattern that fails to compile returns null and is not cached, so each new control tries to
    /// compile it again.
    /// </summary>
    private static Regex GetOrCreateRegex(string pattern)
    {
        lock (CacheLock)
        {
            if (RegexCache.TryGetValue(pattern, out var regex))
                return regex;
            try
            {
                // The timeout from RegexPolicy turns a slow match into RegexMatchTimeoutException,
                // which the colouring code handles by dropping colours.
                regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled,
                    ZalreLia.Infrastructure.Validation.RegexPolicy.DisplayTimeout);
                RegexCache[pattern] = regex;
                return regex;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Returns a frozen brush for a colour string, or null when the string is blank or cannot be
    /// converted. A conversion that yields no Brush stores null, and later lookups return that
    /// null.
    /// </summary>
    private static Brush GetOrCreateBrush(string color)
    {
        if (string.IsNullOrWhiteSpace(color))
            return null;

        lock (CacheLock)
        {
            if (BrushCache.TryGetValue(color, out var brush))
                return brush;
            try
            {
                // Frozen brushes can be shared across controls and dispatcher threads.
                brush = new BrushConverter().ConvertFrom(color) as Brush;
                if (brush != null && brush.CanFreeze)
                    brush.Freeze();
                BrushCache[color] = brush;
                return brush;
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Case-insensitive substring search over the prefixes in list order; empty or null text
    /// returns null.
    /// </summary>
    private static string FindSummaryTitlePrefix(string text)
    {
        if (string.IsNullOrEmpty(text))
            return null;

        return SummaryTitlePrefixes.FirstOrDefault(prefix => text.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// When false, FirstLineCenter stays 0 and the first-line measurement is skipped.
    /// </summary>
    public static readonly DependencyProperty TrackFirstLineCenterProperty =
        DependencyProperty.Register(nameof(TrackFirstLineCenter), typeof(bool), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public bool TrackFirstLineCenter
    {
        get { return (bool)GetValue(TrackFirstLineCenterProperty); }
        set { SetValue(TrackFirstLineCenterProperty, value); }
    }

    /// <summary>
    /// Vertical position of the first line's ink centre, in this control's coordinates, after the
    /// ruby band, outline inset and TrimLinePadding shift.
    /// </summary>
    private static readonly DependencyPropertyKey FirstLineCenterPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(FirstLineCenter), typeof(double), typeof(OutlinedTextBlock),
            new PropertyMetadata(0d));

    public static readonly DependencyProperty FirstLineCenterProperty =
        FirstLineCenterPropertyKey.DependencyProperty;

    public double FirstLineCenter => (double)GetValue(FirstLineCenterProperty);

    /// <summary>
    /// Finds where the first wrapped line ends with a binary search over character bounds. Then it
    /// formats that line alone to get the ink centre relative to the baseline. For example, a
    /// ten-character caption wrapping after six characters ends with low = 6, and the first line is
    /// text[..6].
    /// </summary>
    private void UpdateFirstLineCenter()
    {
        if (!TrackFirstLineCenter || IsVertical || string.IsNullOrEmpty(RubyText) || _FormattedText == null)
        {
            SetValue(FirstLineCenterPropertyKey, 0d);
            return;
        }

        // The binary search is costly, so its result is reused until the FormattedText instance,
        // wrap width or line height changes.
        if (!ReferenceEquals(flagMetricText, _FormattedText) ||
            flagMetricWidth != _FormattedText.MaxTextWidth ||
            flagMetricLineHeight != _FormattedText.LineHeight)
        {
            flagMetricText = _FormattedText;
            flagMetricWidth = _FormattedText.MaxTextWidth;
            flagMetricLineHeight = _FormattedText.LineHeight;

            var text = _FormattedText.Text;
            // Measures a whole surrogate pair when the index falls on either half, so the bounds
            // are those of a full character.
            Rect CharacterBounds(int index)
            {
                var start = index > 0 && char.IsLowSurrogate(text[index]) ? index - 1 : index;
                var length = char.IsHighSurrogate(text[start]) && start + 1 < text.Length ? 2 : 1;
                return _FormattedText.BuildHighlightGeometry(default, start, length)?.Bounds ?? Rect.Empty;
            }

            var firstBounds = CharacterBounds(0);
            var low = 1;
            var high = text.Length;
            // Searches for the first index whose top is more than 0.1 below the first character's
            // top; low starts at 1, so the first line always has at least one character. If none
            // is lower, low reaches the text length and the whole text counts as the first line.
            while (low < high)
            {
                var mid = low + ((high - low) / 2);
                var bounds = CharacterBounds(mid);
                if (!bounds.IsEmpty && bounds.Top > firstBounds.Top + 0.1)
                    high = mid;
                else
                    low = mid + 1;
            }
            // Trailing line breaks are removed so they do not add an empty line to the
            // measurement.
            var firstGlyph = text[..low].TrimEnd('\r', '\n');

            var firstText = new FormattedText(
                firstGlyph,
                CultureInfo.CurrentUICulture,
                TextFlowDirection,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch),
                FontSize,
                Brushes.Black,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            firstText.SetTextDecorations(TextDecorations);
            // Height + OverhangAfter is the ink bottom; subtracting half the Extent gives the ink
            // centre, and subtracting Baseline makes it relative to the baseline. The result is
            // negative when the centre is above the baseline.
            flagRelativeCenter = firstText.Height + firstText.OverhangAfter -
                firstText.Extent / 2 - firstText.Baseline;
        }

        // Converts the baseline-relative centre to control coordinates: ruby band and stroke inset
        // push it down, the TrimLinePadding shift pulls it up.
        SetValue(FirstLineCenterPropertyKey,
            GetStrokeInset() + RubyHeight - GetHorizontalTextTop() +
            _FormattedText.Baseline + flagRelativeCenter);
    }

    /// <summary>
    /// Turning ruby on or off recreates the formatted text, and RequestRuby immediately shows Text
    /// without readings when ruby is off.
    /// </summary>
    public static readonly DependencyProperty RubyEnabledProperty =
        DependencyProperty.Register(nameof(RubyEnabled), typeof(bool), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(false, OnFormattedTextInvalidated));

    public bool RubyEnabled
    {
        get { return (bool)GetValue(RubyEnabledProperty); }
        set { SetValue(RubyEnabledProperty, value); }
    }

    /// <summary>
    /// When true, the ruby band is reserved for any non-empty text, not only text with ruby
    /// targets, so line positions do not jump as readings appear and disappear.
    /// </summary>
    public static readonly DependencyProperty ReserveRubySpaceProperty =
        DependencyProperty.Register(nameof(ReserveRubySpace), typeof(bool), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(false, OnFormattedTextInvalidated));

    public bool ReserveRubySpace
    {
        get { return (bool)GetValue(ReserveRubySpaceProperty); }
        set { SetValue(ReserveRubySpaceProperty, value); }
    }

    /// <summary>
    /// Set during measure from GetRubyIconOffset; always zero in vertical mode.
    /// </summary>
    private static readonly DependencyPropertyKey RubyContentOffsetPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(RubyContentOffset), typeof(double), typeof(OutlinedTextBlock),
            new PropertyMetadata(0d));

    public static readonly DependencyProperty RubyContentOffsetProperty =
        RubyContentOffsetPropertyKey.DependencyProperty;

    public double RubyContentOffset => (double)GetValue(RubyContentOffsetProperty);

    /// <summary>
    /// With ruby enabled, the displayed string is the snapshot text whose readings are known,
    /// falling back to Text before any snapshot exists.
    /// </summary>
    private string RubyText => !RubyEnabled ? Text ?? string.Empty : rubyDisplayText ?? Text ?? string.Empty;
    /// <summary>
    /// Height of the reading band above the body: 0.6 of the font size when ruby applies. For
    /// example, FontSize 30 gives 18, and text without a ruby target (without ReserveRubySpace)
    /// gives 0.
    /// </summary>
    private double RubyHeight => RubyEnabled && (ReserveRubySpace ? !string.IsNullOrEmpty(RubyText) : JapaneseRubyReader.HasRubyTarget(RubyText)) ? FontSize * 0.6 : 0;

    /// <summary>
    /// Wires the asynchronous reading cycle. The timer tick starts one read, and lifecycle events
    /// make in-flight reads stale by bumping rubyGeneration and cancelling them.
    /// </summary>
    private void InitializeRuby()
    {
        rubyTimer.Tick += async (_, _) =>
        {
            // Stops the timer so each tick starts at most one read; a pending read or disabled
            // ruby leaves the work to RequestRuby when the state changes.
            rubyTimer.Stop();
            if (rubyPending || !RubyEnabled) return;
            var text = Text ?? string.Empty;
            // The generation and text are captured before awaiting, so the result can be checked
            // against any staleness events raised during the read.
            var generation = rubyGeneration;
            rubyRequestedText = text;
            rubyPending = true;
            var cancellation = new System.Threading.CancellationTokenSource();
            try
            {
                rubyCancellation = cancellation;
                RubySpan[] spans;
                // Cancellation counts as no result.
                try { spans = await JapaneseRubyReader.ReadForDisplayAsync(text, cancellation.Token); }
                catch (OperationCanceledException) { spans = null; }
                // On a missing or cancelled result the request marker is cleared, so RequestRuby
                // schedules another read on the next timer tick.
                if (spans == null || cancellation.IsCancellationRequested)
                {
                    rubyPending = false; rubyRequestedText = null;
                    if (ReferenceEquals(rubyCancellation, cancellation)) rubyCancellation = null;
                    RequestRuby(); return;
                }
                if (ReferenceEquals(rubyCancellation, cancellation)) rubyCancellation = null;
                rubyPending = false;
                // The result is applied only if the control is still loaded, nothing invalidated
                // it meanwhile and ruby is still on.
                if (rubyLoaded && generation == rubyGeneration && RubyEnabled)
                {
                    SetRubySnapshot(text, spans);
                    // If Text changed during the read, the snapshot now shows the older text, and
                    // another read is requested for the current one.
                    if (!string.Equals(Text ?? string.Empty, text, StringComparison.Ordinal)) RequestRuby();
                }
                else
                {
                    // A stale result is discarded and a fresh read is requested for the current
                    // state.
                    rubyRequestedText = null;
                    RequestRuby();
                }
            }
            finally { cancellation?.Dispose(); }
        };
        // Unsubscribing from the static event keeps the reader from holding on to an unloaded
        // control. The reading in flight is cancelled and its result invalidated.
        Unloaded += (_, _) =>
        {
            JapaneseRubyReader.ConfigurationChanged -= OnRubyConfigurationChanged;
            rubyLoaded = false;
            rubyTimer.Stop();
            rubyGeneration++;
            rubyCancellation?.Cancel();
        };
        // A new data context means a different caption: any reading in flight is dropped and the
        // snapshot is cleared. The text is then shown without readings until RequestRuby fetches
        // new ones.
        DataContextChanged += (_, _) =>
        {
            rubyGeneration++;
            rubyCancellation?.Cancel();
            rubyRequestedText = null;
            rubyDisplayText = null;
            rubySpans = [];
            rubyDrawing = null;
            _FormattedText = null;
            _TextGeometry = null;
            InvalidateMeasure();
            InvalidateVisual();
            RequestRuby();
        };
        // Removing before adding keeps a single subscription when Loaded fires more than once.
        Loaded += (_, _) =>
        {
            JapaneseRubyReader.ConfigurationChanged -= OnRubyConfigurationChanged;
            JapaneseRubyReader.ConfigurationChanged += OnRubyConfigurationChanged;
            rubyLoaded = true;
            rubyRequestedText = null;
            RequestRuby();
        };
    }
    /// <summary>
    /// Marshalled onto the control's dispatcher, so the cache resets run on its own thread
    /// whichever thread raises the event. The current text is then re-read under the new reader
    /// configuration.
    /// </summary>
    private void OnRubyConfigurationChanged(object sender, EventArgs e) => Dispatcher.BeginInvoke(() =>
    {
        if (!rubyLoaded) return;
        rubyGeneration++;
        rubyCancellation?.Cancel();
        rubyRequestedText = null;
        _FormattedText = null;
        _TextGeometry = null;
        InvalidateMeasure();
        RequestRuby();
    });

    /// <summary>
    /// Installs text and readings together. The formatted text is recreated only when the displayed
    /// text itself changes, while the ruby drawing is always rebuilt because the readings may
    /// differ.
    /// </summary>
    private void SetRubySnapshot(string text, RubySpan[] spans)
    {
        // Compared before rubyDisplayText is overwritten, because RubyText reads that field.
        var baseTextChanged = !string.Equals(RubyText, text, StringComparison.Ordinal);
        rubyDisplayText = text;
        rubySpans = spans;
        rubyReadingSignature = BuildRubyReadingSignature(text, spans);
        rubyDrawing = null;
        if (baseTextChanged)
        {
            _FormattedText = null;
            _TextGeometry = null;
            InvalidateMeasure();
        }
        // Trimmed ink bounds include the ruby drawing, so new readings can change the desired size
        // even when the text is the same.
        if (TrimLinePadding)
            InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Decides how new Text reaches the screen. Text with no ruby target, or ruby disabled, is
    /// shown at once with no readings. Otherwise the old snapshot stays until the timer fetches
    /// readings, except on first use when Text is shown bare meanwhile.
    /// </summary>
    private void RequestRuby()
    {
        var text = Text ?? string.Empty;
        // Cancelling here, together with the generation bump, stops a read still in flight from
        // replacing this readings-free snapshot later.
        if (!RubyEnabled || !JapaneseRubyReader.HasRubyTarget(text))
        {
            rubyGeneration++;
            rubyCancellation?.Cancel();
            SetRubySnapshot(text, []);
            rubyRequestedText = null;
            rubyTimer.Stop();
            return;
        }

        if (rubyDisplayText == null)
            SetRubySnapshot(text, []);

        // A read for this exact text was already requested or completed.
        if (text == rubyRequestedText)
            return;

        // While a read is pending the timer is not started; the pending read requests again when
        // it sees Text has moved on.
        if (rubyLoaded && !rubyPending && !rubyTimer.IsEnabled)
            rubyTimer.Start();
    }

    /// <summary>
    /// Encodes each span as start:length:readingLength:reading followed by a semicolon. The length
    /// prefix keeps readings that contain ':' or ';' from producing the same string as different
    /// spans. For example, a span at 0 of length 2 reading かんじ gives "0:2:3:かんじ;".
    /// </summary>
    private static string BuildRubyReadingSignature(string text, RubySpan[] spans)
    {
        // Too large to use as a cache key; the null sends drawing to the uncached path.
        if (text.Length > 1024 || spans.Length > 128)
            return null;

        var signature = new StringBuilder();
        foreach (var span in spans)
        {
            signature.Append(span.Start).Append(':').Append(span.Length).Append(':')
                .Append(span.Reading.Length).Append(':').Append(span.Reading).Append(';');
        }
        return signature.ToString();
    }

    /// <summary>
    /// Returns placements for the current spans, cached by layout key and reading signature.
    /// Captions coloured by the dictionary or edit marks use the FormattedText-based path instead.
    /// </summary>
    private RubyPlacement[] GetRubyPlacements()
    {
        if (rubySpans.Length == 0)
            return Array.Empty<RubyPlacement>();

        if (EditBaseText != null || highlightRules.Count != 0)
            return ComputeRubyPlacementsLegacy();

        var key = new RubyPlacementKey(GetRubyLayoutKey(GetStrokeInset()), rubyReadingSignature);
        // Cost charged against the 32768-unit placement budget: key text length plus signature
        // length.
        var units = key.Layout.Text.Length + key.Readings.Length;
        lock (RubyLayoutGate)
        {
            if (PlacementCache.TryGetValue(key, out var cached))
            {
                placementHits++;
                return cached;
            }
            placementMisses++;
        }
        var placements = ComputeRubyPlacements();
        // Oversized results are returned without caching. Accepted entries are at most 32768
        // units, so the eviction loop below always stops.
        if (placements.Length > 128 || units > 32768)
            return placements;
        lock (RubyLayoutGate)
        {
            if (PlacementCache.TryGetValue(key, out var cached))
                return cached;
            while (PlacementCache.Count >= 64 || placementCharacters + units > 32768)
            {
                var remove = PlacementOrder.Dequeue();
                PlacementCache.Remove(remove);
                placementCharacters -= remove.Layout.Text.Length + remove.Readings.Length;
            }
            PlacementCache.Add(key, placements);
            PlacementOrder.Enqueue(key);
            placementCharacters += units;
        }
        return placements;
    }

    /// <summary>
    /// Untrimmed, cacheable text is laid out again with a separate TextFormatter whose line bounds
    /// can be reused; every other case falls back to FormattedText hit-testing.
    /// </summary>
    private RubyPlacement[] ComputeRubyPlacements()
    {
        if (_FormattedText.Trimming != TextTrimming.None || !CanCacheRubyLayout() ||
            EditBaseText != null || highlightRules.Count != 0)
            return ComputeRubyPlacementsLegacy();

        // The lines hold unmanaged TextLine resources and are disposed as soon as the placements
        // are computed.
        using var lines = new RubyTextLines(GetRubyLayoutKey(GetStrokeInset()), FontFamily);
        return ComputeRubyPlacements(lines.Bounds);
    }

    /// <summary>
    /// Returns this thread's formatter, creating it on first use. Ideal mode matches
    /// FormattedText's default, so line breaks agree with the drawn text.
    /// </summary>
    private static TextFormatting.TextFormatter GetRubyPositionFormatter()
    {
        if (rubyPositionFormatter != null) return rubyPositionFormatter;
        var formatter = TextFormatting.TextFormatter.Create(TextFormattingMode.Ideal);
        rubyPositionFormatter = formatter;

        // CurrentDispatcher is the calling thread's dispatcher, so the disposal is tied to the
        // thread that owns this ThreadStatic value.
        var dispatcher = Dispatcher.CurrentDispatcher;
        EventHandler shutdown = null;
        // The handler removes itself and clears the field only if it still holds this formatter,
        // then disposes it.
        shutdown = (_, _) =>
        {
            dispatcher.ShutdownStarted -= shutdown;
            if (ReferenceEquals(rubyPositionFormatter, formatter))
                rubyPositionFormatter = null;
            formatter.Dispose();
        };
        dispatcher.ShutdownStarted += shutdown;
        return formatter;
    }

    /// <summary>
    /// Repeats the body's line breaking with TextFormatter, using only the values in a
    /// RubyLayoutKey, and answers bounds queries for character ranges in control coordinates.
    /// Single-character results are stored, since the line-splitting path asks for each character
    /// again.
    /// </summary>
    private sealed class RubyTextLines : IDisposable
    {
        private readonly RubyLayoutKey key;
        private readonly Rect[] characters;
        private readonly bool[] characterKnown;
        private readonly TextFormatting.TextFormatter formatter;
        /// <summary>
        /// Each formatted line with the text index where it starts and its top offset from the
        /// first line.
        /// </summary>
        private readonly List<(TextFormatting.TextLine Line, int Start, double Top)> lines = new();
        private bool disposed;

        internal RubyTextLines(RubyLayoutKey key, FontFamily family)
        {
            this.key = key;
            formatter = GetRubyPositionFormatter();
            characters = new Rect[key.Text.Length];
            characterKnown = new bool[key.Text.Length];
            var run = new RubyRunProperties(key, family);
            var source = new RubyTextSource(key.Text, run) { PixelsPerDip = key.FormattingDpi };
            var paragraph = new RubyParagraphProperties(key, run);
            TextFormatting.TextLineBreak previousBreak = null;
            try
            {
                var start = 0;
                var top = 0.0;
                // Stops at the key's line limit (one line under WrapWithOverflow) or at the end of
                // the text.
                while (start < key.Text.Length && lines.Count < key.LineCount)
                {
                    // The break state of the previous line is passed in so wrapping continues
                    // correctly, then disposed once the next line exists.
                    var line = formatter.FormatLine(source, start, key.Width, paragraph, previousBreak);
                    previousBreak?.Dispose();
                    previousBreak = null;
                    // A zero-length line would loop forever, and a line past the height limit
                    // would not be shown by FormattedText, so both end the layout.
                    if (line.Length <= 0 || top + line.Height > key.Height)
                    {
                        line.Dispose();
                        break;
                    }
                    lines.Add((line, start, top));
                    previousBreak = line.GetTextLineBreak();
                    start += line.Length;
                    top += line.Height;
                }
            }
            catch
            {
                // Releases the lines already formatted before the exception propagates.
                Dispose();
                throw;
            }
            finally
            {
                previousBreak?.Dispose();
            }
        }

        /// <summary>
        /// Unions the text-bounds rectangles of every line that overlaps [start, start + length). A
        /// span that wraps therefore returns a box covering both lines, taller than one line
        /// height, which the placement code then splits.
        /// </summary>
        internal Rect Bounds(int start, int length)
        {
            if (length == 1 && characterKnown[start]) return characters[start];
            PathGeometry result = null;
            foreach (var line in lines)
            {
                var overlap = Math.Max(start, line.Start);
                var end = Math.Min(start + length, line.Start + line.Line.Length);
                if (overlap >= end) continue;
                foreach (var bounds in line.Line.GetTextBounds(overlap, end - overlap))
                {
                    var b = bounds.Rectangle;
                    // Right-to-left bounds are mirrored inside the wrap width, so they match
                    // FormattedText coordinates.
                    if (key.Direction == FlowDirection.RightToLeft) b.X = key.Width - b.Right;
                    // Moved to the same origin DrawText uses: the stroke inset, the ruby band,
                    // then the line's top.
                    b.Offset(key.Inset, key.Inset + key.RubyHeight + line.Top);
                    var item = new RectangleGeometry(b);
                    result = result == null ? PathGeometry.CreateFromGeometry(item) : Geometry.Combine(result, item, GeometryCombineMode.Union, null);
                }
            }
            var rect = result == null || result.IsEmpty() ? Rect.Empty : result.Bounds;
            if (length == 1)
            {
                characterKnown[start] = true;
                characters[start] = rect;
            }
            return rect;
        }

        /// <summary>
        /// Can be called twice, from the constructor's failure path and by the using statement.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            foreach (var line in lines) line.Line.Dispose();
            lines.Clear();
        }
    }

    /// <summary>
    /// Run properties rebuilt from the key. Only positions are read from these lines, so the brush,
    /// effects and decorations are placeholders.
    /// </summary>
    private sealed class RubyRunProperties : TextFormatting.TextRunProperties
    {
        private readonly RubyLayoutKey key;
        private readonly Typeface typeface;
        internal RubyRunProperties(RubyLayoutKey key, FontFamily family)
        {
            this.key = key;
            typeface = new Typeface(family, key.Style, key.Weight, key.Stretch);
            PixelsPerDip = key.FormattingDpi;
        }
        public override Typeface Typeface => typeface;
        public override double FontRenderingEmSize => key.Size;
        public override double FontHintingEmSize => 12;
        public override TextDecorationCollection TextDecorations => null;
        public override Brush ForegroundBrush => Brushes.Black;
        public override Brush BackgroundBrush => null;
        public override CultureInfo CultureInfo => CultureInfo.GetCultureInfo(key.Culture);
        public override TextEffectCollection TextEffects => null;
    }

    /// <summary>
    /// Paragraph settings from the key. Wrapping is always on; the key's line count is enforced by
    /// the loop in RubyTextLines.
    /// </summary>
    private sealed class RubyParagraphProperties : TextFormatting.TextParagraphProperties
    {
        private readonly RubyLayoutKey key;
        private readonly TextFormatting.TextRunProperties run;
        internal RubyParagraphProperties(RubyLayoutKey key, TextFormatting.TextRunProperties run)
        {
            this.key = key;
            this.run = run;
        }
        public override FlowDirection FlowDirection => key.Direction;
        public override TextAlignment TextAlignment => key.Alignment;
        public override double LineHeight => key.LineHeight;
        public override bool FirstLineInParagraph => false;
        public override TextFormatting.TextRunProperties DefaultTextRunProperties => run;
        public override TextWrapping TextWrapping => TextWrapping.Wrap;
        public override TextFormatting.TextMarkerProperties TextMarkerProperties => null;
        public override double Indent => 0;
    }

    /// <summary>
    /// Presents the whole string as one character run starting at the requested index, followed by
    /// an end-of-paragraph marker of length 1.
    /// </summary>
    private sealed class RubyTextSource(string text, TextFormatting.TextRunProperties run) : TextFormatting.TextSource
    {
        public override TextFormatting.TextRun GetTextRun(int index) => index < text.Length
            ? new TextFormatting.TextCharacters(text, index, text.Length - index, run)
            : new TextFormatting.TextEndOfParagraph(1);
        /// <summary>
        /// Provides the characters before a position so the formatter can apply context-dependent
        /// shaping and line-break rules.
        /// </summary>
        public override TextFormatting.TextSpan<TextFormatting.CultureSpecificCharacterBufferRange> GetPrecedingText(int limit) =>
            new(limit, new TextFormatting.CultureSpecificCharacterBufferRange(
                run.CultureInfo, new TextFormatting.CharacterBufferRange(text, 0, limit)));
        public override int GetTextEffectCharacterIndexFromTextSourceCharacterIndex(int index) => index;
    }

    /// <summary>
    /// Turns spans into reading fragments. A span whose bounds fit in one line gets one fragment
    /// with the whole reading. A wrapped span is cut where the character tops jump by more than 1,
    /// and the reading is divided in proportion to base characters. For example, a four-character
    /// span with a six-character reading split 3 and 1 gives Round(4.5) = 4 (rounding to even) and
    /// 2 reading characters.
    /// </summary>
    private RubyPlacement[] ComputeRubyPlacements(Func<int, int, Rect> getBounds)
    {
        if (RubyHeight == 0)
            return Array.Empty<RubyPlacement>();

        var placements = new List<RubyPlacement>();
        foreach (var span in rubySpans)
        {
            var whole = getBounds(span.Start, span.Length);
            // Up to one unit above the line height still counts as a single line, to tolerate
            // rounding in the bounds.
            if (!whole.IsEmpty && whole.Height <= _FormattedText.LineHeight + 1)
            {
                placements.Add(new RubyPlacement(span.Reading, whole));
                continue;
            }

            var firstIndex = 0;
            var current = Rect.Empty;
            // The extra pass at index == span.Length yields an empty rectangle, which flushes the
            // last fragment.
            for (var index = 0; index <= span.Length; index++)
            {
                var character = index < span.Length ? getBounds(span.Start + index, 1) : Rect.Empty;
                if (!current.IsEmpty && (character.IsEmpty || Math.Abs(current.Top - character.Top) > 1))
                {
                    // Reading boundaries come from the base-character boundaries scaled by reading
                    // length per base length.
                    var first = (int)Math.Round((double)firstIndex * span.Reading.Length / span.Length);
                    var end = (int)Math.Round((double)index * span.Reading.Length / span.Length);
                    if (end > first)
                        placements.Add(new RubyPlacement(span.Reading[first..end], current));
                    current = Rect.Empty;
                    firstIndex = index;
                }
                if (!character.IsEmpty)
                    current.Union(character);
            }
        }
        return placements.ToArray();
    }

    /// <summary>
    /// Placement using FormattedText hit-testing, offset like DrawText, for text the TextFormatter
    /// path cannot reproduce.
    /// </summary>
    private RubyPlacement[] ComputeRubyPlacementsLegacy() =>
        ComputeRubyPlacements((start, length) => _FormattedText.BuildHighlightGeometry(new Point(
                GetStrokeInset(), GetStrokeInset() + RubyHeight), start, length)?.Bounds
                ?? Rect.Empty);

    /// <summary>
    /// Draws nothing when there is no ruby band, so the drawing is not built either.
    /// </summary>
    private void DrawRuby(DrawingContext context)
    {
        if (RubyHeight == 0)
            return;

        EnsureRubyDrawing();
        context.DrawDrawing(rubyDrawing);
    }

    /// <summary>
    /// Rebuilds the drawing when none exists, when the outline geometry was replaced (its layout
    /// may have changed) or when a different Fill instance is set.
    /// </summary>
    private void EnsureRubyDrawing()
    {
        if (rubyDrawing == null || !ReferenceEquals(rubyBaseGeometry, _TextGeometry) ||
            !ReferenceEquals(rubyFill, Fill))
        {
            rubyDrawing = new DrawingGroup();
            using var context = rubyDrawing.Open();
            DrawRubyCore(context);
            rubyBaseGeometry = _TextGeometry;
            rubyFill = Fill;
        }
    }

    /// <summary>
    /// Uses the cached placements only when the layout and signature can serve as keys; otherwise
    /// placements are computed directly from the formatted text.
    /// </summary>
    private void DrawRubyCore(DrawingContext context)
    {
        if (!CanCacheRubyLayout() || rubyReadingSignature == null)
        {
            DrawRubyUncached(context);
            return;
        }
        foreach (var placement in GetRubyPlacements())
            DrawRubyPart(context, placement.Reading, placement.Bounds);
    }

    /// <summary>
    /// Same line-splitting and proportional reading division as ComputeRubyPlacements, but each
    /// part is drawn at once instead of being collected.
    /// </summary>
    private void DrawRubyUncached(DrawingContext context)
    {
        if (RubyHeight == 0)
            return;

        var strokeInset = GetStrokeInset();

        foreach (var span in rubySpans)
        {
            var placementBounds = _FormattedText.BuildHighlightGeometry(
                new Point(strokeInset, strokeInset + RubyHeight), span.Start, span.Length)?.Bounds ?? Rect.Empty;
            // A span that fits on one line is drawn in one piece; taller bounds mean it wrapped.
            if (!placementBounds.IsEmpty && placementBounds.Height <= _FormattedText.LineHeight + 1)
            {
                DrawRubyPart(context, span.Reading, placementBounds);
                continue;
            }

            var firstIndex = 0;
            Rect currentBounds = Rect.Empty;
            for (var index = 0; index <= span.Length; index++)
            {
                Rect characterBounds = index >= span.Length
                    ? Rect.Empty // Forces the final accumulated fragment to be drawn.
                    : _FormattedText.BuildHighlightGeometry(
                        new Point(strokeInset, strokeInset + RubyHeight), span.Start + index, 1)?.Bounds ?? Rect.Empty;

                if (!currentBounds.IsEmpty &&
                    (characterBounds.IsEmpty || Math.Abs(currentBounds.Top - characterBounds.Top) > 1))
                {
                    // Rounded proportional cut of the reading for the characters collected on this
                    // line.
                    var first = (int)Math.Round((double)firstIndex * span.Reading.Length / span.Length);
                    var end = (int)Math.Round((double)index * span.Reading.Length / span.Length);
                    if (end > first)
                        DrawRubyPart(context, span.Reading[first..end], currentBounds);
                    currentBounds = Rect.Empty;
                    firstIndex = index;
                }

                if (!characterBounds.IsEmpty)
                    currentBounds.Union(characterBounds);
            }
        }
    }

    /// <summary>
    /// A reading rendered at the origin, with its advance width including trailing spaces and its
    /// baseline offset.
    /// </summary>
    private sealed record RubyGlyph(Geometry Geometry, double Width, double Baseline);

    /// <summary>
    /// Shared across instances: at most 256 entries, evicted oldest first. Readings longer than 64
    /// characters are built each time and not stored.
    /// </summary>
    private static readonly object RubyGlyphGate = new();
    private static readonly Dictionary<string, RubyGlyph> RubyGlyphCache = new(StringComparer.Ordinal);
    private static readonly Queue<string> RubyGlyphOrder = new();

    /// <summary>
    /// Returns outline geometry for a short string in this control's typeface at the given size,
    /// built and looked up under one lock.
    /// </summary>
    private RubyGlyph GetRubyGlyph(string reading, double fontSize)
    {
        var dpi = VisualTreeHelper.GetDpi(this);
        var pixelsPerDip = dpi.PixelsPerDip;
        // Sizes and DPI are written round-trip, so values that differ only in late digits get
        // separate entries.
        var key = $"{FontFamily.Source}|{FontFamily.BaseUri}|{FontStyle}|{FontWeight}|{FontStretch}|{fontSize:R}|{pixelsPerDip:R}|{reading}";
        lock (RubyGlyphGate)
        {
            if (RubyGlyphCache.TryGetValue(key, out var cached))
                return cached;

            // Always shaped as Japanese left-to-right, whatever the UI culture or flow direction,
            // since readings are Japanese text.
            var formatted = new FormattedText(reading, CultureInfo.GetCultureInfo("ja-JP"), FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), fontSize, Brushes.Black, pixelsPerDip);
            var geometry = formatted.BuildGeometry(default);
            if (geometry.CanFreeze) geometry.Freeze();
            var item = new RubyGlyph(geometry, formatted.WidthIncludingTrailingWhitespace, formatted.Baseline);
            if (reading.Length <= 64)
            {
                if (RubyGlyphCache.Count >= 256)
                    RubyGlyphCache.Remove(RubyGlyphOrder.Dequeue());
                RubyGlyphCache[key] = item;
                RubyGlyphOrder.Enqueue(key);
            }
            return item;
        }
    }

    /// <summary>
    /// Draws one reading centred above its base bounds. Sample glyph ink bounds place the reading's
    /// ink bottom a small gap above the body's tallest ink. Readings wider than the base are
    /// squeezed horizontally only.
    /// </summary>
    private void DrawRubyPart(DrawingContext context, string reading, Rect bounds)
    {
        var readingGlyph = GetRubyGlyph(reading, FontSize * 0.45);
        // A fixed sample of tall characters at body size: its ink top relative to its baseline
        // stands in for the top of the body line's ink.
        var baseGlyph = GetRubyGlyph("漢字国語", FontSize);
        // A kana sample at reading size: its ink bottom below the baseline is the depth that must
        // clear the gap.
        var boundaryGlyph = GetRubyGlyph("あいうえおん", FontSize * 0.45);
        if (readingGlyph.Geometry.Bounds.IsEmpty || baseGlyph.Geometry.Bounds.IsEmpty || boundaryGlyph.Geometry.Bounds.IsEmpty)
            return;
        // Horizontal squeeze only, never stretch. For example, a 50-unit reading over 40-unit
        // bounds gets scale 0.8 and starts exactly at bounds.Left.
        var scale = Math.Min(1, bounds.Width / Math.Max(0.01, readingGlyph.Width));
        var x = bounds.Left + (bounds.Width - readingGlyph.Width * scale) / 2;
        // bounds.Top plus Baseline is the baseline of the body line; adding the sample's ink
        // offset gives the ink top of that line.
        var top = bounds.Top + _FormattedText.Baseline + baseGlyph.Geometry.Bounds.Top - baseGlyph.Baseline;
        // Clears half the body outline and half the reading's own halo. For example, FontSize 20
        // with thickness 4 gives 1.2 + 2 + 0.9 = 4.1.
        var gap = FontSize * 0.06 + (_Pen?.Thickness ?? 0) / 2 +
            Math.Max(0, StrokeThickness) * 0.45 / 2;
        // Moves up by the gap and the reading's descent below its baseline, then converts the ink
        // position to a glyph origin by subtracting the reading's baseline.
        var y = top - gap - (boundaryGlyph.Geometry.Bounds.Bottom - boundaryGlyph.Baseline) -
            readingGlyph.Baseline;

        context.PushTransform(new TranslateTransform(x, y));
        context.PushTransform(new ScaleTransform(scale, 1));
        // The halo is 0.45 of the body outline, the same factor as the reading size.
        Pen halo = StrokeThickness > 0
            ? new Pen(Stroke, StrokeThickness * 0.45)
            : null;
        context.DrawGeometry(Fill ?? Brushes.Black, halo, readingGlyph.Geometry);
        context.Pop();
        context.Pop();
    }

    /// <summary>
    /// When true, the measured height and drawing offset follow the ink bounds rather than the
    /// font's line box.
    /// </summary>
    public static readonly DependencyProperty TrimLinePaddingProperty =
        DependencyProperty.Register(nameof(TrimLinePadding), typeof(bool), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender));

    public bool TrimLinePadding
    {
        get { return (bool)GetValue(TrimLinePaddingProperty); }
        set { SetValue(TrimLinePaddingProperty, value); }
    }

    /// <summary>
    /// Infinity, the default, leaves line height unlimited. The validator rejects NaN and
    /// negatives.
    /// </summary>
    public static readonly DependencyProperty MaximumLineGapProperty =
        DependencyProperty.Register(nameof(MaximumLineGap), typeof(double), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(double.PositiveInfinity,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender,
                OnFormattedTextInvalidated), value =>
                value is double gap && !double.IsNaN(gap) && gap >= 0);

    public double MaximumLineGap
    {
        get { return (double)GetValue(MaximumLineGapProperty); }
        set { SetValue(MaximumLineGapProperty, value); }
    }

    /// <summary>
    /// Chooses the FormattedText line height. Without a finite gap limit it is the fixed ruby pitch
    /// (1.8 × font size) or 0. With one, the pitch is capped at visible ink height plus the gap.
    /// For example, with no ruby, FontSize 20, natural height 26.6, ink extent 20, no outline and
    /// gap 2, the visible height is 21; 5.6 exceeds the gap, so the result is 23.
    /// </summary>
    private double GetConfiguredLineHeight()
    {
        // With ruby, reserve one fixed ruby row above the next body row.
        var ruby = RubyHeight > 0 ? FontSize * 1.8 : 0;
        // Vertical layout never uses FormattedText line height.
        if (IsVertical || !double.IsFinite(MaximumLineGap) || string.IsNullOrEmpty(RubyText))
            return ruby;

        var formatted = _FormattedText;
        // Line breaks are turned into spaces so the measurement covers one line of the same
        // characters.
        if (RubyText.IndexOfAny(['\r', '\n']) >= 0)
        {
            formatted = new FormattedText(
                RubyText.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' '),
                CultureInfo.CurrentUICulture, TextFlowDirection,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize,
                Fill ?? Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            formatted.SetTextDecorations(TextDecorations);
        }

        // The settings are changed for measurement and restored in the finally block, because this
        // may be the live _FormattedText.
        var oldWidth = formatted.MaxTextWidth;
        var oldHeight = formatted.MaxTextHeight;
        var oldLine = formatted.LineHeight;
        try
        {
            formatted.LineHeight = 0;
            formatted.MaxTextWidth = MaximumTextExtent;
            formatted.MaxTextHeight = MaximumTextExtent;
            // The variable named width actually holds the unconstrained line pitch: the ruby pitch
            // when ruby applies, otherwise the natural height.
            var width = ruby > 0 ? ruby : formatted.Height;
            var body = formatted.Extent;
            // With ruby, the body ink height is at least that of the reference sample, so short
            // captions do not get a tighter pitch than tall ones.
            if (RubyHeight > 0)
            {
                var reference = GetRubyGlyph(CaptionReferenceText, FontSize);
                if (!reference.Geometry.Bounds.IsEmpty)
                    body = Math.Max(reference.Geometry.Bounds.Height, body);
            }
            // The extra unit of slack covers rounding at the ink edges.
            var visibleHeight = body + RubyHeight + GetStrokeInset() * 2 + 1;
            // The pitch is kept when its spare space is within the limit. Otherwise it is cut to
            // visible height plus gap. For example, ruby pitch 36, visible 33 and gap 2 give 35.
            return width - visibleHeight <= MaximumLineGap
                ? ruby
                : Math.Min(width, visibleHeight + MaximumLineGap);
        }
        finally
        {
            formatted.MaxTextWidth = oldWidth;
            formatted.MaxTextHeight = oldHeight;
            formatted.LineHeight = oldLine;
        }
    }

    /// <summary>
    /// Distance from the top of the laid-out content to the top of the ruby band, or 0 without
    /// ruby. For example, RubyHeight 12 with a trimmed text top of 5 gives 7.
    /// </summary>
    private double GetRubyIconOffset()
    {
        if (RubyHeight <= 0)
            return 0;

        var tightedTextTop = GetHorizontalTextTop();
        // When the ruby pitch was shortened by the gap limit, the first baseline sits relatively
        // lower, and the offset moves by Baseline × (1.8 × FontSize ÷ LineHeight − 1). For
        // example, FontSize 20, LineHeight 35 and Baseline 18 add about 0.51.
        if (TrimLinePadding && ReserveRubySpace && double.IsFinite(MaximumLineGap))
        {
            tightedTextTop += Math.Max(0, _FormattedText.Baseline *
                (FontSize * 1.8 / _FormattedText.LineHeight - 1));
        }

        // Clamp tiny WPF rounding differences at zero gap.
        return Math.Max(0, RubyHeight - tightedTextTop);
    }

    /// <summary>
    /// Mixes tall ideographs, kana and Latin descenders, so its ink bounds cover both the highest
    /// and the lowest ink a caption line can have.
    /// </summary>
    private const string CaptionReferenceText = "漢字国語あいうえおgjpq";

    /// <summary>
    /// Ink rectangle used by TrimLinePadding, in control coordinates before the trimming shift.
    /// With reserved ruby space it is based on the reference sample and always includes a full ruby
    /// band. Otherwise it is the measured body ink plus any drawn readings.
    /// </summary>
    private Rect GetHorizontalInkBounds()
    {
        var strokeInset = GetStrokeInset();

        if (string.IsNullOrEmpty(RubyText))
            return Rect.Empty;

        // Reference bounds make the trimmed height the same for any caption of the same line
        // count, so captions do not jump in height as their characters change.
        if (ReserveRubySpace && RubyHeight > 0)
        {
            var reference = GetRubyGlyph(CaptionReferenceText, FontSize);
            if (!reference.Geometry.Bounds.IsEmpty)
            {
                var baseline = _FormattedText.Baseline;
                // Assumes every line has the configured height, so the last baseline lies Height −
                // LineHeight below the first.
                var lastBaseline = baseline + Math.Max(0, _FormattedText.Height - _FormattedText.LineHeight);
                // Equals the body ink top minus the ruby band and inset: with baseline B,
                // reference top −16 and RubyHeight 12, the band starts 12 + inset above the ink at
                // B − 16.
                var top = baseline + reference.Geometry.Bounds.Top - reference.Baseline;
                var bottom = RubyHeight + lastBaseline + reference.Geometry.Bounds.Bottom -
                    reference.Baseline + 1;
                // The bottom never ends above the real ink bottom, which matters when actual
                // glyphs reach lower than the reference sample.
                bottom = Math.Max(bottom,
                    RubyHeight + _FormattedText.Height + _FormattedText.OverhangAfter);
                return new Rect(0, top, Math.Max(1, _FormattedText.Width), Math.Max(0, bottom - top) + strokeInset * 2);
            }
            return new Rect(0, 0, Math.Max(1, _FormattedText.Width),
                _FormattedText.Height + RubyHeight + strokeInset * 2);
        }

        // Text without ink, for example only spaces, has no bounds.
        if (_FormattedText.Extent <= 0)
            return Rect.Empty;

        // Height + OverhangAfter is the ink bottom, so subtracting Extent gives the ink top; the
        // ruby band and inset shift it into control coordinates.
        var baseTextTop = strokeInset + RubyHeight + _FormattedText.Height +
            _FormattedText.OverhangAfter - _FormattedText.Extent;
        var inkBounds = new Rect(0, baseTextTop - strokeInset,
            Math.Max(1, _FormattedText.Width), _FormattedText.Extent + strokeInset * 2);
        // Readings stick out above the body, so their drawn bounds extend the rectangle, with one
        // unit of slack vertically.
        if (RubyHeight > 0 && rubySpans.Length != 0)
        {
            // The geometry is built first, so the ruby drawing made next is tied to it and is not
            // rebuilt again when render builds the geometry.
            EnsureGeometry();
            EnsureRubyDrawing();
            if (!rubyDrawing.Bounds.IsEmpty)
            {
                var rubyBounds = rubyDrawing.Bounds;
                rubyBounds.Inflate(0, 1);
                inkBounds.Union(rubyBounds);
            }
        }
        return inkBounds;
    }

    /// <summary>
    /// Content height used for measure. Without trimming it is the full box: for example, text
    /// height 26.6 + RubyHeight 12 + 2 × inset 2 = 42.6, which measure rounds to 43.
    /// </summary>
    private double GetHorizontalTextHeight()
    {
        if (!TrimLinePadding)
            return _FormattedText.Height + RubyHeight + GetStrokeInset() * 2;

        var inkBounds = GetHorizontalInkBounds();
        if (!inkBounds.IsEmpty)
            return inkBounds.Height;

        return 0;
    }

    /// <summary>
    /// Amount by which drawing is moved up under TrimLinePadding; 0 when trimming is off or there
    /// is no ink.
    /// </summary>
    private double GetHorizontalTextTop()
    {
        if (!TrimLinePadding)
            return 0;

        var inkBounds = GetHorizontalInkBounds();
        if (!inkBounds.IsEmpty)
            return inkBounds.Top;

        return 0;
    }

    /// <summary>
    /// Only a redraw is needed: the highlight is painted over the text without changing layout.
    /// </summary>
    public static readonly DependencyProperty SpeechHighlightProperty =
        DependencyProperty.Register(nameof(SpeechHighlight), typeof(SpeechTextHighlight), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public SpeechTextHighlight SpeechHighlight
    {
        get { return (SpeechTextHighlight)GetValue(SpeechHighlightProperty); }
        set { SetValue(SpeechHighlightProperty, value); }
    }

    /// <summary>
    /// Paints the spoken range as white text on a blue box. The highlight's indexes refer to its
    /// own text before CleanKeyboardEmoji, so they are mapped by cleaning the prefixes. For
    /// example, if cleaning the first 5 characters leaves 3, the range starts at 3.
    /// </summary>
    private void DrawSpeechHighlight(DrawingContext drawingContext, double strokeInset)
    {
        var highlight = SpeechHighlight;
        // Rejects negative or empty ranges and ranges running past the end of the highlight text.
        if (highlight is null || highlight.Start < 0 || highlight.Length <= 0 ||
            highlight.Start > highlight.Text.Length - highlight.Length)
            return;

        var cleanText = highlight.Text.CleanKeyboardEmoji();
        // A highlight made for a different caption, or a caption not yet on screen because the
        // ruby snapshot still shows older text, is not drawn.
        if (!string.Equals(RubyText, cleanText, StringComparison.Ordinal))
            return;

        var cleanStart = highlight.Text[..highlight.Start].CleanKeyboardEmoji().Length;
        var cleanEnd = highlight.Text[..(highlight.Start + highlight.Length)].CleanKeyboardEmoji().Length;
        // A range that vanishes after cleaning, or runs past the displayed text, draws nothing.
        if (cleanEnd <= cleanStart || cleanEnd > _FormattedText.Text.Length) return;

        var geometry = _FormattedText.BuildHighlightGeometry(
            new Point(strokeInset, strokeInset + RubyHeight), cleanStart, cleanEnd - cleanStart);
        if (geometry is null) return;

        // The blue box covers the outline and fill drawn earlier; the glyph shapes are then
        // refilled white inside the box only.
        drawingContext.DrawGeometry(Brushes.DodgerBlue, null, geometry);
        EnsureGeometry();
        drawingContext.PushClip(geometry);
        drawingContext.DrawGeometry(Brushes.White, null, _TextGeometry);
        drawingContext.Pop();
    }

    /// <summary>
    /// Switches measure, arrange and render to the column layout, which has its own cache.
    /// </summary>
    public static readonly DependencyProperty IsVerticalProperty =
        DependencyProperty.Register(nameof(IsVertical), typeof(bool), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender, OnVerticalLayoutChanged));

    public bool IsVertical
    {
        get { return (bool)GetValue(IsVerticalProperty); }
        set { SetValue(IsVerticalProperty, value); }
    }

    /// <summary>
    /// Places every character in a square cell 1.2 times the font size, draws a grid, and rotates
    /// only brackets, dashes and ellipses.
    /// </summary>
    public static readonly DependencyProperty IsManuscriptPaperProperty =
        DependencyProperty.Register(nameof(IsManuscriptPaper), typeof(bool), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender, OnVerticalLayoutChanged));

    public bool IsManuscriptPaper
    {
        get => (bool)GetValue(IsManuscriptPaperProperty);
        set => SetValue(IsManuscriptPaperProperty, value);
    }

    /// <summary>
    /// Target column length; the validator accepts only finite positive values.
    /// </summary>
    public static readonly DependencyProperty VerticalTextHeightProperty =
        DependencyProperty.Register(nameof(VerticalTextHeight), typeof(double), typeof(OutlinedTextBlock),
            new FrameworkPropertyMetadata(400.0, FrameworkPropertyMetadataOptions.AffectsMeasure |
                FrameworkPropertyMetadataOptions.AffectsRender, OnVerticalLayoutChanged), value =>
                value is double height && double.IsFinite(height) && height > 0);

    public double VerticalTextHeight
    {
        get => (double)GetValue(VerticalTextHeightProperty);
        set => SetValue(VerticalTextHeightProperty, value);
    }

    /// <summary>
    /// Everything the vertical drawing depends on. Brushes are compared by string form, and the
    /// speech highlight and decorations by their own equality, so an identical key means the frozen
    /// drawing can be reused.
    /// </summary>
    private sealed record VerticalLayoutKey(
        string Text, string Family, string FamilyUri, FontStyle Style, FontWeight Weight,
        FontStretch Stretch, double FontSize, double Dpi, FlowDirection Direction, string Fill,
        string Stroke, double StrokeWidth, double Height, double RubyWidth, string Readings,
        object Speech, string EditBase, bool Edited, TextWrapping Wrapping,
        TextDecorationCollection Decorations, bool Manuscript);

    /// <summary>
    /// One column item: a single grapheme, a newline, or a run of rotated word characters kept
    /// together. Column and Bounds are assigned during layout, and Advance is its length along the
    /// column.
    /// </summary>
    private sealed class VerticalToken
    {
        public int Start, Length, Column;
        public string Text;
        public bool Sideways, NewLine;
        public FormattedText Formatted;
        public double Advance;
        public Rect Bounds;
    }

    /// <summary>
    /// ExactWidth is the unrounded width, used to right-align the columns inside the available
    /// width.
    /// </summary>
    private sealed record VerticalLayout(
        VerticalLayoutKey Key, Size Size, double ExactWidth, DrawingGroup Drawing, VerticalToken[] Tokens);

    private sealed record VerticalColor(int Start, int Length, Brush Brush);
    private sealed record VerticalGlyph(Geometry Geometry, Rect InkBounds, DrawingGroup Drawing);

    /// <summary>
    /// Single cached layout, replaced when the key changes and set to null by layout-affecting
    /// property callbacks.
    /// </summary>
    private VerticalLayout verticalLayout;

    /// <summary>
    /// Drops every cached drawing so the next measure rebuilds for the new mode or column settings.
    /// </summary>
    private static void OnVerticalLayoutChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
    {
        var block = (OutlinedTextBlock)obj;
        block.verticalLayout = null;
        block._TextGeometry = null;
        block.rubyDrawing = null;
    }

    private Size MeasureVertical(Size available)
    {
        // Vertical text publishes no ruby offset; UpdateFirstLineCenter also yields 0 because
        // IsVertical is set.
        SetValue(RubyContentOffsetPropertyKey, 0d);
        UpdateFirstLineCenter();
        return EnsureVerticalLayout(GetTextExtent(available.Width, ActualWidth)).Size;
    }

    private Size ArrangeVertical(Size size)
    {
        EnsureVerticalLayout(GetTextExtent(size.Width, ActualWidth));
        return size;
    }

    /// <summary>
    /// Draws the cached frozen drawing clipped to the control, shifted right so the columns hug the
    /// right edge.
    /// </summary>
    private void RenderVertical(DrawingContext context)
    {
        var layout = EnsureVerticalLayout(GetTextExtent(RenderSize.Width, ActualWidth));
        context.PushClip(new RectangleGeometry(new Rect(RenderSize)));
        context.PushTransform(new TranslateTransform(verticalLayoutOffsetX, 0));
        context.DrawDrawing(layout.Drawing);
        context.Pop();
        context.Pop();
    }

    /// <summary>
    /// Right-alignment shift set by AlignVerticalLayout; it changes with the available width
    /// without rebuilding the drawing.
    /// </summary>
    private double verticalLayoutOffsetX;

    /// <summary>
    /// Builds or reuses the column drawing. Tokens are created, broken into columns, and placed
    /// right to left, with ruby on the right of each column. The result is drawn once into a frozen
    /// group and scaled down when a single cell is taller than the target height.
    /// </summary>
    private VerticalLayout EnsureVerticalLayout(double availableWidth)
    {
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Manuscript-paper mode deliberately keeps a visible boundary even at a zero
        // configured line width. The white page is opaque, so a half-pixel center inset
        // prevents the outermost boundary from straddling the preview edge.
        var strokeInset = IsManuscriptPaper ? Math.Max(0.5, GetStrokeInset()) : GetStrokeInset();
        // In manuscript mode each character gets a square cell 1.2 × font size.
        var cellSize = IsManuscriptPaper ? FontSize * 1.2 : FontSize;
        var textHeight = Math.Max(1, VerticalTextHeight - strokeInset * 2);
        var columnHeight = Math.Max(cellSize, textHeight);
        // Manuscript columns hold a whole number of cells. For example, FontSize 20 (cell 24) and
        // VerticalTextHeight 400 with inset 0.5 give 399, hence 16 cells and height 384.
        if (IsManuscriptPaper)
            columnHeight = Math.Max(1, Math.Floor(columnHeight / cellSize)) * cellSize;
        var key = new VerticalLayoutKey(RubyText, FontFamily.Source,
            FontFamily.BaseUri?.ToString(), FontStyle, FontWeight, FontStretch,
            FontSize, pixelsPerDip, TextFlowDirection, Fill?.ToString(), Stroke?.ToString(),
            StrokeThickness, columnHeight, RubyHeight, rubyReadingSignature,
            SpeechHighlight, EditBaseText,
            EditRemark, TextWrapping, TextDecorations, IsManuscriptPaper);
        // An unchanged layout only needs the right-alignment shift updated for the current width.
        if (verticalLayout?.Key == key)
            return AlignVerticalLayout(availableWidth);

        // Empty text gets an empty layout of zero size.
        if (string.IsNullOrEmpty(key.Text))
        {
            verticalLayoutOffsetX = 0;
            return verticalLayout = new VerticalLayout(key, default, 0, new DrawingGroup(), []);
        }

        var colors = GetVerticalColors(key.Text);
        var summaryPrefix = FindSummaryTitlePrefix(key.Text);
        var summaryStart = summaryPrefix == null ? -1 : key.Text.IndexOf(
            summaryPrefix, StringComparison.OrdinalIgnoreCase);
        var tokens = CreateVerticalTokens(key.Text, columnHeight, colors, summaryStart,
            summaryPrefix?.Length ?? 0);
        // Column breaking works on unscaled advances; scale is applied only when drawing.
        var columns = BreakVerticalColumns(tokens, columnHeight);
        // Width per column: cell plus ruby band. For example, FontSize 20 with RubyHeight 12
        // outside manuscript mode gives a pitch of 24 + 12 = 36 and a trailing gap of 4, so three
        // columns are 104 wide.
        var rubyExtent = IsManuscriptPaper
            ? Math.Max(FontSize * 0.35, RubyHeight) : FontSize * 0.2 + RubyHeight;
        var pitch = IsManuscriptPaper
            ? cellSize + rubyExtent : FontSize * 1.2 + RubyHeight;
        var trailingGap = IsManuscriptPaper ? rubyExtent - RubyHeight : FontSize * 0.2;
        // Equal to the column count, so every column is in band 0 and starts at the top.
        var columnsPerBand = columns.Count;
        var logicalWidth = columns.Count * pitch - trailingGap;
        // Below 1 only when the column is taller than the target. For example, FontSize 50 with a
        // target of 30 gives columnHeight 50 and scale 0.6.
        var scale = Math.Min(1, textHeight / columnHeight);
        var bandGap = FontSize * 0.6;
        var logicalHeight = 0.0;
        var offsetX = strokeInset;
        for (var index = 0; index < columns.Count; index++)
        {
            var band = index / columnsPerBand;
            // Column 0 is the rightmost: with the numbers above its left edge is 104 − 36 + 4 =
            // 72, and column 2 sits at 0.
            var offset = logicalWidth - (index % columnsPerBand + 1) * pitch + trailingGap;
            var top = band * (columnHeight + bandGap);
            foreach (var token in columns[index])
            {
                token.Column = index;
                token.Bounds = new Rect(offset, top, cellSize, token.Advance);
                top += token.Advance;
            }
            // Manuscript columns always count their full grid height, while free columns count
            // only the tokens placed.
            logicalHeight = Math.Max(
                logicalHeight, IsManuscriptPaper ? band * (columnHeight + bandGap) + columnHeight : top);
        }
        logicalHeight = Math.Max(FontSize, logicalHeight);
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
            context.PushTransform(new TranslateTransform(offsetX, strokeInset));
            context.PushTransform(new ScaleTransform(scale, scale));
            // The grid is drawn first so glyphs and readings lie on top of it.
            if (IsManuscriptPaper)
                DrawManuscriptGrid(context, columns.Count, columnsPerBand, pitch, cellSize, columnHeight, bandGap);
            var speech = GetVerticalSpeechRange(key.Text);
            // Glyph drawings are shared per FormattedText instance, so repeated characters from
            // the format cache are built once per layout.
            var glyphs = new Dictionary<FormattedText, VerticalGlyph>();
            foreach (var token in tokens)
                if (!token.NewLine)
                    DrawVerticalToken(context, token, speech.Start, speech.Length, glyphs);
            // Ruby uses the logical token bounds, so it must be drawn before they are converted
            // below.
            DrawVerticalRuby(context, tokens);
            context.Pop();
            context.Pop();
        }
        // A frozen copy renders without change tracking and can be reused by every render while
        // the key holds.
        if (drawing.CanFreeze)
            drawing = (DrawingGroup)drawing.GetCurrentValueAsFrozen();
        // Token bounds are converted to control coordinates, excluding the alignment shift, for
        // GetVerticalLayoutDiagnostic.
        foreach (var token in tokens)
            if (!token.NewLine)
                token.Bounds = new Rect(offsetX + token.Bounds.X * scale, strokeInset + token.Bounds.Y * scale,
                    token.Bounds.Width * scale, token.Bounds.Height * scale);
        // Rounded up for the desired size; the exact width is kept separately for alignment.
        verticalLayout = new VerticalLayout(key, new Size(
                Math.Ceiling(logicalWidth * scale + strokeInset * 2),
                Math.Ceiling(logicalHeight * scale + strokeInset * 2)),
            logicalWidth * scale + strokeInset * 2, drawing, tokens.ToArray());
        return AlignVerticalLayout(availableWidth);
    }

    /// <summary>
    /// For example, available width 200 and exact width 105 shift the drawing 95 right; a narrower
    /// space gives no shift and the left columns are clipped.
    /// </summary>
    private VerticalLayout AlignVerticalLayout(double availableWidth)
    {
        verticalLayoutOffsetX = Math.Max(0, availableWidth - verticalLayout.ExactWidth);
        return verticalLayout;
    }

    /// <summary>
    /// Draws one tall rectangle per column with a horizontal line between cells, at the same x
    /// positions as the tokens: (count − 1 − index) × pitch.
    /// </summary>
    private void DrawManuscriptGrid(
        DrawingContext dc, int columnCount, int columnsPerBand,
        double pitch, double cellSize, double height, double bandGap)
    {
        // A clone is changed, because Fill may be frozen or shared, and only the grid should be
        // faint.
        var brush = (Fill ?? Brushes.Black).CloneCurrentValue();
        brush.Opacity *= 0.28;
        var pen = new Pen(brush, 0.75);
        for (var index = 0; index < columnCount; index++)
        {
            var x = (columnsPerBand - 1 - index % columnsPerBand) * pitch;
            var y = index / columnsPerBand * (height + bandGap);
            dc.DrawRectangle(null, pen, new Rect(x, y, cellSize, height));
            // Columns are a whole number of cells, so rounding only absorbs floating-point error.
            var cells = (int)Math.Round(height / cellSize);
            for (var cell = 1; cell < cells; cell++)
                dc.DrawLine(pen, new Point(x, y + cell * cellSize),
                    new Point(x + cellSize, y + cell * cellSize));
        }
    }

    /// <summary>
    /// Collects colour ranges over the full text for the vertical tokens, with the same rules as
    /// the horizontal path: dictionary matches, then edit-difference marks that override them.
    /// </summary>
    private List<VerticalColor> GetVerticalColors(string text)
    {
        var results = new List<VerticalColor>();
        foreach (var rule in highlightRules)
        {
            try
            {
                results.AddRange(rule.Regex.Matches(text).Cast<Match>().ToArray()
                    .Select(m => new VerticalColor(m.Index, m.Length,
                        rule.Brush ?? Fill ?? Brushes.Black)));
            }
            catch (RegexMatchTimeoutException)
            {
                // A timeout drops every dictionary colour, including matches already collected.
                results.Clear();
                break;
            }
        }
        if (EditBaseText != null && EditRemark)
        {
            var lcs = new LCS();
            var indexes = lcs.GetDiffIndexesInNewText(
                lcs.FindLCS(EditBaseText, text), EditBaseText, text, EditBaseText.Length, text.Length);
            var brush = string.Equals((Fill ?? Brushes.Black).ToString(), Brushes.Orange.ToString(),
                StringComparison.Ordinal) ? Brushes.Green : Brushes.Orange;
            results.AddRange(indexes.Select(i => new VerticalColor(i, 1, brush)));
        }
        return results;
    }

    /// <summary>
    /// Formats one token's text, applying only the parts of full-text colour and summary ranges
    /// that fall inside it. For example, a colour at 5 of length 3 on a token at 6 of length 1
    /// colours that token's single character.
    /// </summary>
    private FormattedText CreateVerticalFormatted(string text, int start,
        List<VerticalColor> colors, double size, int summaryStart, int summaryLength)
    {
        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture,
            TextFlowDirection, new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), size,
            Fill ?? Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip)
        {
            TextAlignment = TextFlowDirection == FlowDirection.RightToLeft
                ? TextAlignment.Right : TextAlignment.Left,
        };
        if (TextDecorations != null)
            formatted.SetTextDecorations(TextDecorations);
        foreach (var color in colors)
        {
            var overlap = Math.Max(start, color.Start);
            var end = Math.Min(start + text.Length, color.Start + color.Length);
            if (end > overlap)
                formatted.SetForegroundBrush(color.Brush, overlap - start, end - overlap);
        }
        // Only bold is applied to the summary title here; the horizontal path also enlarges it.
        if (summaryStart >= 0)
        {
            var overlap = Math.Max(start, summaryStart);
            var end = Math.Min(start + text.Length, summaryStart + summaryLength);
            if (end > overlap)
                formatted.SetFontWeight(FontWeights.Bold, overlap - start, end - overlap);
        }
        return formatted;
    }

    /// <summary>
    /// Splits the text into grapheme tokens, merging CR LF into one newline token and consecutive
    /// sideways word characters into one rotated token.
    /// </summary>
    private List<VerticalToken> CreateVerticalTokens(string text, double height,
        List<VerticalColor> colors, int summaryStart, int summaryLength)
    {
        var tokens = new List<VerticalToken>();
        // Identical strings can share one FormattedText only when no colour or summary range could
        // style them differently by position.
        var formattedCache = colors.Count == 0 && summaryStart < 0
            ? new Dictionary<string, FormattedText>(StringComparer.Ordinal) : null;
        FormattedText Format(string value, int start)
        {
            if (formattedCache != null && formattedCache.TryGetValue(value, out var cached))
                return cached;
            var result = CreateVerticalFormatted(value, start, colors, FontSize, summaryStart, summaryLength);
            formattedCache?.TryAdd(value, result);
            return result;
        }
        // Start indexes of text elements, so combining marks and surrogate pairs stay with their
        // base character.
        var sequences = StringInfo.ParseCombiningCharacters(text);
        for (var sequenceIndex = 0; sequenceIndex < sequences.Length; sequenceIndex++)
        {
            var start = sequences[sequenceIndex];
            var end = sequenceIndex + 1 < sequences.Length ? sequences[sequenceIndex + 1] : text.Length;
            var element = text[start..end];
            if (element is "\r" or "\n" or "\r\n")
            {
                // Joins a CR followed by LF into one break.
                if (element == "\r" && end < text.Length && text[end] == '\n')
                {
                    sequenceIndex++;
                    end++;
                }
                tokens.Add(new VerticalToken
                {
                    Start = start,
                    Length = end - start,
                    Text = element,
                    NewLine = true
                });
                continue;
            }
            // Manuscript mode rotates only a fixed set of brackets and dashes; the normal mode
            // decides per character.
            var sideways = IsManuscriptPaper ? IsManuscriptSideways(element) : IsVerticalSideways(element);
            var keepWord = !IsManuscriptPaper && sideways && IsSidewaysWordElement(element);
            // Tabs are drawn as an ideographic space, which fills one cell.
            var formatted = Format(element == "\t" ? "　" : element, start);
            // Following rotated word characters are merged while the run stays at most 128
            // characters and its rotated width fits the column height.
            if (keepWord)
            {
                for (; sequenceIndex + 1 < sequences.Length; sequenceIndex++)
                {
                    var next = sequenceIndex + 2 < sequences.Length ? sequences[sequenceIndex + 2] : text.Length;
                    var nextElement = text.Substring(sequences[sequenceIndex + 1], next - sequences[sequenceIndex + 1]);
                    if (!IsVerticalSideways(nextElement) || !IsSidewaysWordElement(nextElement) || next - start > 128)
                        break;

                    var combined = Format(text[start..next], start);
                    if (combined.WidthIncludingTrailingWhitespace > height)
                        break;
                    formatted = combined;
                    end = next;
                }
            }
            // Manuscript tokens always take one cell. Rotated tokens take their text width but at
            // least 0.35 em, and upright tokens take exactly one em.
            tokens.Add(new VerticalToken
            {
                Start = start,
                Length = end - start,
                Text = text[start..end],
                Sideways = sideways,
                Formatted = formatted,
                Advance = IsManuscriptPaper ? FontSize * 1.2 : sideways
                    ? Math.Max(FontSize * 0.35, formatted.WidthIncludingTrailingWhitespace) : FontSize
            });
        }
        return tokens;
    }

    /// <summary>
    /// The rotated set in manuscript mode: brackets, long-vowel and wave marks, dashes and
    /// ellipses, full-width and ASCII.
    /// </summary>
    private static bool IsManuscriptSideways(string element) =>
        "（）〔〕［］｛｝〈〉《》「」『』【】〖〗〘〙〚〛ー〜～―‐…‥()[]{}".Contains(element, StringComparison.Ordinal);

    /// <summary>
    /// True for letters, digits, combining marks and a few joining punctuation marks, so a word,
    /// number, address or path stays one rotated run.
    /// </summary>
    private static bool IsSidewaysWordElement(string text)
    {
        var codePoint = char.ConvertToUtf32(text, 0);
        var category = CharUnicodeInfo.GetUnicodeCategory(text, 0);
        return !char.IsWhiteSpace(text, 0) && (char.IsLetterOrDigit(text, 0) ||
            category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark ||
            codePoint is '-' or '.' or '/' or ':' or '\'' or '@' or '_');
    }

    /// <summary>
    /// Decides whether an element lies sideways in a vertical column. Emoji sequences stay upright;
    /// listed brackets and dashes rotate; code points in the listed ranges stay upright; of the
    /// rest, symbols stay upright and everything else rotates.
    /// </summary>
    private static bool IsVerticalSideways(string element)
    {
        var codePoint = char.ConvertToUtf32(element, 0);
        // Variation selector, keycap and zero-width-joiner sequences are pictographs and stay
        // upright.
        if (element.Contains('\uFE0F') || element.Contains('⃣') || element.Contains('\u200D'))
            return false;
        if ("（）〔〕［］｛｝〈〉《》「」『』【】〖〗〘〙〚〛ー〜～―‐…‥".Contains(element, StringComparison.Ordinal))
            return true;
        if (codePoint is >= 0x1100 and <= 0x11FF or >= 0x2E80 and <= 0xA4CF or
            >= 0xAC00 and <= 0xD7FF or >= 0xF900 and <= 0xFAFF or >= 0xFE10 and <= 0xFE4F or
            >= 0xFF01 and <= 0xFFEF or >= 0x1F000 and <= 0x1FAFF or
            >= 0x20000 and <= 0x3FFFF or 0x3000)
            return false;
        // Remaining symbol categories keep their orientation; letters, digits and other
        // punctuation rotate.
        var category = CharUnicodeInfo.GetUnicodeCategory(element, 0);
        return category is not UnicodeCategory.OtherSymbol and not UnicodeCategory.MathSymbol and
            not UnicodeCategory.CurrencySymbol and not UnicodeCategory.ModifierSymbol;
    }

    /// <summary>
    /// Closing brackets, punctuation, small kana and iteration marks from the listed set must not
    /// begin a column.
    /// </summary>
    private static bool CannotStartVerticalColumn(string text) =>
        !string.IsNullOrEmpty(text) && "、。，．・：；？！‼⁇⁈⁉ー〜～…‥）〕］｝〉》」』】〗〙〛ぁぃぅぇぉっゃゅょゎゕゖァィゥェォッャュョヮヵヶ々ゝゞヽヾ,.:;!?)]}".Contains(text[0]);

    /// <summary>
    /// Opening brackets must not end a column.
    /// </summary>
    private static bool CannotEndVerticalColumn(string text) =>
        !string.IsNullOrEmpty(text) && "（〔［｛〈《「『【〖〘〚([{".Contains(text[^1]);

    /// <summary>
    /// Fills columns up to the height. A newline always closes the current column, so consecutive
    /// newlines leave empty columns. On overflow the break moves back over tokens that may not end
    /// a column or whose successor may not start one.
    /// </summary>
    private List<List<VerticalToken>> BreakVerticalColumns(List<VerticalToken> tokens, double height)
    {
        var columns = new List<List<VerticalToken>>();
        var column = new List<VerticalToken>();
        var sum = 0.0;
        foreach (var token in tokens)
        {
            if (token.NewLine)
            {
                columns.Add(column);
                column = new List<VerticalToken>();
                sum = 0;
                continue;
            }
            // The 0.01 tolerance stops floating-point drift from pushing an exactly fitting token
            // into the next column.
            if (sum + token.Advance > height + 0.01 && column.Count > 0)
            {
                var first = column.Count;
                // For example, a full column ending in an opening bracket moves that bracket to
                // the next column together with the token that follows it.
                while (first > 0 && (CannotEndVerticalColumn(column[first - 1].Text) ||
                    CannotStartVerticalColumn(first == column.Count ? token.Text : column[first].Text)))
                    first--;
                // No valid break point exists, so the column breaks at the overflow point anyway.
                if (first == 0) first = column.Count;
                var next = column.Skip(first).ToList();
                columns.Add(column.Take(first).ToList());
                column = next;
                sum = column.Sum(t => t.Advance);
                // If the carried tokens plus the new one still overflow, the carried tokens get a
                // column of their own.
                if (sum + token.Advance > height + 0.01 && column.Count > 0)
                {
                    columns.Add(column);
                    column = new List<VerticalToken>();
                    sum = 0;
                }
            }
            column.Add(token);
            sum += token.Advance;
        }
        columns.Add(column);
        return columns;
    }

    /// <summary>
    /// Maps the speech highlight onto indexes of the displayed text the same way the horizontal
    /// path does, returning an empty range when it belongs to other text.
    /// </summary>
    private (int Start, int Length) GetVerticalSpeechRange(string text)
    {
        var highlight = SpeechHighlight;
        if (highlight is null || highlight.Start < 0 || highlight.Length <= 0 ||
            highlight.Start > highlight.Text.Length - highlight.Length ||
            highlight.Text.CleanKeyboardEmoji() != text)
            return (0, 0);
        var start = highlight.Text[..highlight.Start].CleanKeyboardEmoji().Length;
        var end = highlight.Text[..(highlight.Start + highlight.Length)].CleanKeyboardEmoji().Length;
        return (start, end - start);
    }

    /// <summary>
    /// Builds a token glyph once: frozen outline geometry for ink bounds and highlight clipping,
    /// plus a frozen drawing with the outline under the filled text.
    /// </summary>
    private VerticalGlyph CreateVerticalGlyph(FormattedText formatted)
    {
        var geometry = formatted.BuildGeometry(default);
        if (geometry.CanFreeze)
            geometry.Freeze();
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
            // The same rule as OnRender: no outline for thickness 0 or the 0.01 value.
            if (_Pen is { Thickness: > 0 } and not { Thickness: 0.01 })
                context.DrawGeometry(null, _Pen, geometry);
            context.DrawText(formatted, default);
        }
        if (drawing.CanFreeze)
            drawing = (DrawingGroup)drawing.GetCurrentValueAsFrozen();
        return new VerticalGlyph(geometry, geometry.Bounds, drawing);
    }

    /// <summary>
    /// Positions one token in its cell and draws it with any speech highlight. The glyph is then
    /// shrunk and nudged so its ink stays inside the cell bounds.
    /// </summary>
    private void DrawVerticalToken(DrawingContext dc, VerticalToken token,
        int speechStart, int speechLength, Dictionary<FormattedText, VerticalGlyph> glyphs)
    {
        var bounds = token.Bounds;
        var formatted = token.Formatted;
        Matrix transform;
        var tokenWidth = IsManuscriptPaper ? bounds.Width : FontSize;
        var tokenHeight = IsManuscriptPaper ? bounds.Height : FontSize;
        // The matrix rotates 90° clockwise: text x runs down the column and glyph tops face right.
        // The offset centres the rotated height across the cell and the rotated width along it.
        if (token.Sideways)
        {
            transform = new Matrix(0, 1, -1, 0,
                bounds.Left + (tokenWidth + formatted.Height) / 2,
                bounds.Top + (bounds.Height - formatted.WidthIncludingTrailingWhitespace) / 2);
        }
        else
        {
            var left = bounds.Left + (tokenWidth - formatted.WidthIncludingTrailingWhitespace) / 2;
            var top = bounds.Top + (tokenHeight - formatted.Height) / 2;
            // Small upright punctuation is moved half an em up and right; small kana move a tenth
            // of an em.
            if (token.Text is "、" or "。" or "，" or "．")
            {
                left += FontSize * 0.5;
                top -= FontSize * 0.5;
            }
            else if (token.Text.Length == 1 && "ぁぃぅぇぉっゃゅょゎゕゖァィゥェォッャュョヮヵヶ".Contains(token.Text[0]))
            {
                left += FontSize * 0.1;
                top -= FontSize * 0.1;
            }
            transform = new Matrix(1, 0, 0, 1, left, top);
        }
        if (!glyphs.TryGetValue(formatted, out var glyph))
        {
            glyph = CreateVerticalGlyph(formatted);
            glyphs.Add(formatted, glyph);
        }
        if (!glyph.InkBounds.IsEmpty)
        {
            var ink = Rect.Transform(glyph.InkBounds, transform);
            // Uniform shrink about the ink centre, only when the ink is larger than the cell.
            var fit = Math.Min(1, Math.Min(bounds.Width / Math.Max(0.01, ink.Width),
                bounds.Height / Math.Max(0.01, ink.Height)));
            if (fit < 1)
            {
                transform.ScaleAt(fit, fit, ink.Left + ink.Width / 2, ink.Top + ink.Height / 2);
                ink = Rect.Transform(glyph.InkBounds, transform);
            }
            // After shrinking, the ink is shifted back inside the cell on each axis it overflows.
            var dx = ink.Left < bounds.Left ? bounds.Left - ink.Left
                : ink.Right > bounds.Right ? bounds.Right - ink.Right : 0;
            var dy = ink.Top < bounds.Top ? bounds.Top - ink.Top
                : ink.Bottom > bounds.Bottom ? bounds.Bottom - ink.Bottom : 0;
            transform.Translate(dx, dy);
        }
        // Overlap of the token with the speech range; the highlight is drawn only for that part.
        var overlapStart = Math.Max(token.Start, speechStart);
        var overlapEnd = Math.Min(token.Start + token.Length, speechStart + speechLength);
        var selection = speechLength > 0 && overlapEnd > overlapStart
            ? formatted.BuildHighlightGeometry(default, overlapStart - token.Start, overlapEnd - overlapStart)
            : null;
        if (selection != null)
        {
            var selected = selection.CloneCurrentValue();
            selected.Transform = new MatrixTransform(transform);
            dc.DrawGeometry(Brushes.DodgerBlue, null, selected);
        }
        // The glyph's drawing is drawn first, then its interior is refilled white inside the
        // highlight clip, as in the horizontal path.
        dc.PushTransform(new MatrixTransform(transform));
        dc.DrawDrawing(glyph.Drawing);
        if (selection != null)
        {
            dc.PushClip(selection);
            dc.DrawGeometry(Brushes.White, null, glyph.Geometry);
            dc.Pop();
        }
        dc.Pop();
    }

    /// <summary>
    /// Places readings to the right of the tokens they belong to. Each span's characters are
    /// grouped by column, and the reading's graphemes are divided among the columns in proportion.
    /// Graphemes are stacked downward, shrunk when the base is too short, and centred in the ruby
    /// band.
    /// </summary>
    private void DrawVerticalRuby(DrawingContext dc, List<VerticalToken> tokens)
    {
        if (RubyHeight <= 0)
            return;
        var rubySize = FontSize * 0.45;
        // Equals the horizontal gap when the pen thickness matches StrokeThickness: 0.5 for the
        // body outline plus 0.225 for half the 0.45 halo.
        var gap = FontSize * 0.06 + Math.Max(0, StrokeThickness) * 0.725;
        var halo = StrokeThickness > 0 && StrokeThickness != 0.01
            ? new Pen(Stroke, StrokeThickness * 0.45) : null;
        // Index-to-token table over the displayed text, so each span can find the tokens covering
        // its characters.
        var displayed = new VerticalToken[RubyText.Length];
        foreach (var token in tokens.Where(t => !t.NewLine))
            for (var index = token.Start; index < token.Start + token.Length; index++)
                displayed[index] = token;
        foreach (var span in rubySpans)
        {
            // Spans outside the displayed text or with no reading are skipped.
            if (span.Start < 0 || span.Length <= 0 || span.Start > RubyText.Length - span.Length ||
                string.IsNullOrEmpty(span.Reading)) continue;
            var readingIndexes = StringInfo.ParseCombiningCharacters(span.Reading);
            var parts = new List<VerticalToken>();
            for (var index = span.Start; index < span.Start + span.Length; index++)
                if (displayed[index] != null && (parts.Count == 0 || !ReferenceEquals(parts[^1], displayed[index])))
                    parts.Add(displayed[index]);
            // A span split across columns gets a separate group of reading graphemes in each
            // column.
            foreach (var column in parts.GroupBy(t => t.Column))
            {
                var columnTokens = column.ToArray();
                var columnStart = Math.Max(span.Start, columnTokens[0].Start);
                var columnEnd = Math.Min(span.Start + span.Length,
                    columnTokens[^1].Start + columnTokens[^1].Length);
                // For example, a span of 4 base characters with 6 reading graphemes, 3 of them in
                // the first column, gives that column graphemes 0 up to Round(4.5) = 4.
                var first = (int)Math.Round((columnStart - span.Start) * (double)readingIndexes.Length / span.Length);
                var end = (int)Math.Round((columnEnd - span.Start) * (double)readingIndexes.Length / span.Length);
                if (end <= first) continue;
                var bounds = columnTokens[0].Bounds;
                foreach (var token in columnTokens.Skip(1)) bounds.Union(token.Bounds);
                // Step per reading grapheme, never above the ruby font size. For example, two
                // 20-unit tokens (height 40) with 3 graphemes give a step of 9, centred with (40 −
                // 27) ÷ 2 = 6.5 to spare.
                var scale = Math.Min(rubySize, bounds.Height / (end - first));
                var offset = bounds.Top + (bounds.Height - scale * (end - first)) / 2;
                for (var index = first; index < end; index++)
                {
                    var next = index + 1 < readingIndexes.Length ? readingIndexes[index + 1] : span.Reading.Length;
                    var text = span.Reading[readingIndexes[index]..next];
                    var glyph = GetRubyGlyph(text, rubySize).Geometry;
                    // Reading characters that would be sideways in body text are also rotated
                    // here.
                    if (IsVerticalSideways(text))
                    {
                        glyph = glyph.CloneCurrentValue();
                        glyph.Transform = new RotateTransform(90);
                    }
                    if (!glyph.Bounds.IsEmpty)
                    {
                        // When the step is smaller than the ruby size, glyphs are squeezed
                        // vertically by the same ratio, so the stack fits the base.
                        var referenceScale = Math.Min(1, scale / rubySize);
                        var rubyStart = bounds.Right + gap;
                        // Centres the glyph horizontally in the band between the gap after the
                        // column and the band's far edge.
                        var x = rubyStart + (RubyHeight - gap - glyph.Bounds.Width) / 2;
                        dc.PushTransform(new TranslateTransform(
                            x - glyph.Bounds.Left, offset + (scale - glyph.Bounds.Height * referenceScale) / 2 -
                            glyph.Bounds.Top * referenceScale));
                        dc.PushTransform(new ScaleTransform(1, referenceScale));
                        dc.DrawGeometry(Fill ?? Brushes.Black, halo, glyph);
                        dc.Pop();
                        dc.Pop();
                    }
                    offset += scale;
                }
            }
        }
    }

    /// <summary>
    /// Returns each drawn token's range, bounds including the current alignment shift, and
    /// orientation; empty when no vertical layout has been built.
    /// </summary>
    internal (int Start, int Length, Rect Bounds, bool Sideways)[]
        GetVerticalLayoutDiagnostic() => verticalLayout?.Tokens
        .Where(t => !t.NewLine).Select(t => (t.Start, t.Length,
            new Rect(t.Bounds.X + verticalLayoutOffsetX, t.Bounds.Y,
                t.Bounds.Width, t.Bounds.Height), t.Sideways)).ToArray()
        ?? Array.Empty<(int, int, Rect, bool)>();
}
