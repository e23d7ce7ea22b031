/*
 * Shows a fixed outline glyph on a 24-unit canvas, scaled to the control's size by a Viewbox. The
 * glyph is parsed once and shared by every instance, and its stroke is bound to the control's
 * Foreground, so theme changes recolor it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using WpfControl = Wpf.Ui.Controls;
using Path = System.Windows.Shapes.Path;

namespace ZalreLia.UI.Shared.Controls;

/// <summary>
/// Draws the outlined speech-separation icon.
/// </summary>
public sealed class SpeechSeparationIcon : WpfControl.IconElement
{
    /// <summary>
    /// Built once per process and shared by all instances.
    /// </summary>
    private static readonly Geometry Glyph = CreateGlyph();

    /// <summary>Creates a frozen 24-unit glyph.</summary>
    private static Geometry CreateGlyph()
    {
        var glyph = Geometry.Parse(
            "M6.5 4.5 H17.5 Q21 4.5 21 8 V13.5 Q21 17 17.5 17 H10 L5 20 V16.6 Q3 15.6 3 13 V8 Q3 4.5 6.5 4.5 Z M6.75 10.75 H9 M12 8.25 V13.25 M15 10.75 H17.25");
        // Freezing makes the shared geometry read-only, so it can be used by several Path
        // elements.
        glyph.Freeze();
        return glyph;
    }

    /// <inheritdoc />
    protected override UIElement InitializeChildren()
    {
        var outline = new Path
        {
            Data = Glyph,
            StrokeThickness = 1.55,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };
        // Binding to Foreground, instead of copying it, keeps the stroke following later
        // Foreground changes.
        outline.SetBinding(Path.StrokeProperty,
            new System.Windows.Data.Binding(nameof(Foreground)) { Source = this });

        // The canvas fixes the 24-unit coordinate space that the Viewbox scales.
        var mask = new Canvas { Width = 24, Height = 24 };
        mask.Children.Add(outline);
        return new Viewbox { Child = mask, IsHitTestVisible = false };
    }
}
