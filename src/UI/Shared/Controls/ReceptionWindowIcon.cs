/*
 * Draws a window-with-person glyph directly in OnRender on a 24-unit grid scaled to the control's
 * actual size. It draws a rounded frame, a title-bar divider with a short bar above it, a head
 * circle with a curved shoulder line beneath, and a lower divider. It is not hit-testable or
 * focusable, so pointer and keyboard input go to whatever hosts it.
 */
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace ZalreLia.UI.Shared.Controls;

/// <summary>
/// Paints SessionPresence by its semantic definition rather than converting
/// the official font's outlines: a transparent window containing a person.
/// </summary>
public sealed class ReceptionWindowIcon : IconElement
{
    private static readonly Geometry Shoulders =
        Geometry.Parse("M 8,16 C 8,12.5 16,12.5 16,16");

    /// <summary>
    /// Freezing makes the shared static geometry immutable, so every instance can draw the same
    /// object.
    /// </summary>
    static ReceptionWindowIcon() => Shoulders.Freeze();

    public ReceptionWindowIcon()
    {
        Width = Height = 24;
        IsHitTestVisible = false;
        Focusable = false;
    }

    /// <summary>
    /// The base class expects a child; an empty one is returned because all drawing happens in
    /// OnRender.
    /// </summary>
    protected override UIElement InitializeChildren() => new FrameworkElement();

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var pen = new Pen(Foreground, 1.6)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };

        drawingContext.PushTransform(
            new ScaleTransform(ActualWidth / 24, ActualHeight / 24));
        drawingContext.DrawRoundedRectangle(null, pen, new Rect(2, 2, 20, 20), 2, 2);
        drawingContext.DrawLine(pen, new Point(2, 7), new Point(22, 7));
        drawingContext.DrawLine(pen, new Point(9, 4.5), new Point(15, 4.5));
        drawingContext.DrawEllipse(null, pen, new Point(12, 10.5), 1.8, 1.8);
        drawingContext.DrawGeometry(null, pen, Shoulders);
        drawingContext.DrawLine(pen, new Point(2, 17), new Point(22, 17));
        drawingContext.Pop();
    }
}
