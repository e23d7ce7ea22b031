/*
 * Measures as a normal grid, then swaps the height for the owner's SourceHeight result, which
 * receives the data context, the base height and whether translation text exists; rows that fit
 * the viewport keep the base size.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalreLia.Controls;

/// <summary>Sizes the source column from the transcript layout instead of the viewport, unless the row fits to the viewport.</summary>
public sealed class TranscriptSourceGrid : Grid
{
    /// <summary>
    /// AffectsMeasure re-runs MeasureOverride whenever the translation text changes.
    /// </summary>
    public static readonly DependencyProperty TranslationTextProperty = DependencyProperty.Register(
        nameof(TranslationText),
        typeof(string),
        typeof(TranscriptSourceGrid),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public string? TranslationText
    {
        get => (string?)GetValue(TranslationTextProperty);
        set => SetValue(TranslationTextProperty, value);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        var measured = base.MeasureOverride(constraint);
        if (TranscriptRow.GetFitToViewport(this)) return measured;
        var owner = TranscriptScrollController.GetOwner(this);
        // Whitespace-only translation counts as none; without an owner, the base height stands and
        // width always stays the base width.
        return new(measured.Width, owner?.SourceHeight(DataContext, measured.Height, !string.IsNullOrWhiteSpace(TranslationText)) ?? measured.Height);
    }
}
