/*
 * Draws the ornamental frame of the decorated reception styles as an overlay that takes no input,
 * and supplies small ornaments that the source footer draws as well. Setting the accent or the
 * design triggers a redraw. No accent, or a size under 40 in either direction, draws nothing.
 * Navigation gets corner dials, edge rules and a compass. Any other design with an accent gets an
 * inset line frame with a flourish in each corner.
 */
using System.Windows;
using System.Windows.Media;
using ZalreLia.Models;

namespace ZalreLia.Features.TransparentConversation.Presentation;

internal sealed class ReceptionDesignDecoration : FrameworkElement
{
    private Brush? accent;
    private ReceptionDesign design;

    /// <summary>
    /// With hit testing off, clicks pass through the overlay to the content beneath it.
    /// </summary>
    internal ReceptionDesignDecoration() => IsHitTestVisible = false;

    internal Brush? Accent
    {
        get => accent;
        // The setter always forces a new render, even when the value does not change.
        set { accent = value; InvalidateVisual(); }
    }

    internal ReceptionDesign Design
    {
        get => design;
        set { design = value; InvalidateVisual(); }
    }

    protected override void OnRender(DrawingContext dc)
    {
        // A null accent means the undecorated style, which is why the later code can treat Accent
        // as non-null.
        if (Accent is null || ActualWidth < 40 || ActualHeight < 40) return;
        if (Design == ReceptionDesign.Navigation)
        {
            DrawNavigation(dc);
            return;
        }

        Pen pen = new(Accent, 1);
        double scaleL = 16;
        double scaleT = 16;
        // scaleRight and scaleBottom are the size of a frame inset 16 from every side. For a width
        // of 200, the right edge sits at 16 + 168 = 184.
        double scaleRight = ActualWidth - 32;
        double scaleBottom = ActualHeight - 32;
        // Each side stops 22 short of the corners to leave room for the flourishes. At a width of
        // 200, the top line runs from x = 38 to x = 162.
        dc.DrawLine(pen, new Point(scaleL + 22, scaleT), new Point(scaleL + scaleRight - 22, scaleT));
        dc.DrawLine(pen, new Point(scaleL + 22, scaleT + scaleBottom), new Point(scaleL + scaleRight - 22, scaleT + scaleBottom));
        dc.DrawLine(pen, new Point(scaleL, scaleT + 22), new Point(scaleL, scaleT + scaleBottom - 22));
        dc.DrawLine(pen, new Point(scaleL + scaleRight, scaleT + 22), new Point(scaleL + scaleRight, scaleT + scaleBottom - 22));

        // Each flourish sits 10 inside a corner. With radius 5 its leaves reach 10, so the outward
        // leaves end on the frame lines' extensions.
        foreach (Point p in new Point[]
        {
            new(scaleL + 10, scaleT + 10),
            new(scaleL + scaleRight - 10, scaleT + 10),
            new(scaleL + 10, scaleT + scaleBottom - 10),
            new(scaleL + scaleRight - 10, scaleT + scaleBottom - 10)
        })
            DrawFlourish(dc, Accent, p, 5);
    }

    private void DrawNavigation(DrawingContext dc)
    {
        Pen pen = new(Accent!, 1);
        double width = ActualWidth;
        double height = ActualHeight;

        // The four sign pairs mirror one corner drawing into all four corners. For example, sx =
        // -1 maps x to width - x, so local x = 17 lands at width - 17.
        foreach (double sx in new double[] { 1, -1 })
        foreach (double sy in new double[] { 1, -1 })
        {
            dc.PushTransform(new MatrixTransform(sx, 0, 0, sy, sx < 0 ? width : 0, sy < 0 ? height : 0));
            // The ring, centre dot and crosshair form a dial centred 17 in from both edges. The
            // arc from (35, 6) to (6, 35) wraps around it.
            dc.DrawEllipse(null, pen, new Point(17, 17), 9, 9);
            dc.DrawEllipse(Accent, null, new Point(17, 17), 2, 2);
            dc.DrawLine(pen, new Point(5, 17), new Point(30, 17));
            dc.DrawLine(pen, new Point(17, 5), new Point(17, 30));
            StreamGeometry arc = new();
            using (StreamGeometryContext g = arc.Open())
            {
                g.BeginFigure(new Point(35, 6), false, false);
                g.ArcTo(new Point(6, 35), new Size(29, 29), 0, false, SweepDirection.Clockwise, true, false);
            }
            dc.DrawGeometry(null, pen, arc);
            // Seven ticks run along each edge at 40, 49 and so on up to 94, and every third tick
            // is longer. A tick is skipped past a third of the width or height, so ticks from
            // opposite corners never meet on small frames.
            for (int i = 0; i < 7; i++)
            {
                double p = 40 + i * 9;
                double length = i % 3 == 0 ? 5 : 3;
                if (p < width / 3) dc.DrawLine(pen, new Point(p, 6), new Point(p, 6 + length));
                if (p < height / 3) dc.DrawLine(pen, new Point(6, p), new Point(6 + length, p));
            }
            // Pop undoes this pass's mirror, so the next corner starts from untransformed
            // coordinates.
            dc.Pop();
        }

        // centerWidth and centerHeight set where the edge rules end. A width of 1000 gives
        // min(260, 210) = 210.
        double centerWidth = Math.Min(260, width * 0.21);
        double centerHeight = Math.Min(125, height * 0.25);
        if (width > 100 && height > 120)
        {
            foreach (double sx in new double[] { 1, -1 })
            foreach (double sy in new double[] { 1, -1 })
            {
                dc.PushTransform(new MatrixTransform(sx, 0, 0, sy, sx < 0 ? width : 0, sy < 0 ? height : 0));
                // Only the two unflipped-vertical passes draw a top rule. The bottom edge instead
                // gets the single full-length line drawn after the loop.
                if (sy > 0)
                {
                    dc.DrawLine(pen, new Point(35, 6), new Point(centerWidth, 6));
                    dc.DrawEllipse(Accent, null, new Point(centerWidth, 6), 2, 2);
                }
                dc.DrawLine(pen, new Point(6, 35), new Point(6, centerHeight));
                dc.DrawEllipse(Accent, null, new Point(6, centerHeight), 2, 2);
                dc.Pop();
            }
            // The bottom rule spans both corner gaps. Its dots at centerWidth and width -
            // centerWidth match where the top rules end.
            dc.DrawLine(pen, new Point(35, height - 6), new Point(width - 35, height - 6));
            dc.DrawEllipse(Accent, null, new Point(centerWidth, height - 6), 2, 2);
            dc.DrawEllipse(Accent, null, new Point(width - centerWidth, height - 6), 2, 2);
        }

        // The compass and the rule at y = 58 are drawn only once, in the top-left area, and need
        // more width than the edge rules do.
        if (width > 180 && height > 120)
        {
            DrawCompass(dc, Accent!, new Point(44, 34), 17);
            dc.DrawLine(pen, new Point(22, 58), new Point(width - 22, 58));
            dc.DrawEllipse(Accent, null, new Point(22, 58), 2, 2);
            dc.DrawEllipse(Accent, null, new Point(width - 22, 58), 2, 2);
        }
    }

    /// <summary>
    /// Draws eight kite-shaped points, each rotated 45 degrees further. Even points are full length
    /// and filled, and odd points are 0.55 long and outlined. For radius 17, the ring is 13.6, so
    /// the long points (17) cross it and the short points (9.35) stay inside.
    /// </summary>
    private static void DrawCompass(DrawingContext dc, Brush brush, Point center, double radius)
    {
        Pen pen = new(brush, 0.9);
        dc.DrawEllipse(null, pen, center, radius * 0.8, radius * 0.8);
        for (int i = 0; i < 8; i++)
        {
            dc.PushTransform(new RotateTransform(i * 45, center.X, center.Y));
            double r = i % 2 == 0 ? radius : radius * 0.55;
            StreamGeometry leaf = new();
            using (StreamGeometryContext g = leaf.Open())
            {
                g.BeginFigure(new Point(center.X, center.Y), true, true);
                g.LineTo(new Point(center.X - 2.5, center.Y - 4), true, false);
                g.LineTo(new Point(center.X, center.Y - r), true, false);
                g.LineTo(new Point(center.X + 2.5, center.Y - 4), true, false);
            }
            dc.DrawGeometry(i % 2 == 0 ? brush : null, pen, leaf);
            dc.Pop();
        }
    }

    /// <summary>
    /// Draws three humps, each 12 wide, starting 18 left of centre, so the wave spans 36 units.
    /// That fits inside the 48-unit gap the footer leaves for the Navigation design.
    /// </summary>
    internal static void DrawWaves(DrawingContext dc, Brush brush, Point center)
    {
        StreamGeometry wave = new();
        using (StreamGeometryContext g = wave.Open())
        {
            g.BeginFigure(new Point(center.X - 18, center.Y + 2), false, false);
            for (int i = 0; i < 3; i++)
            {
                double left = center.X - 18 + i * 12;
                g.BezierTo(new Point(left + 4, center.Y + 2), new Point(left + 6, center.Y - 6), new Point(left + 8, center.Y - 4), true, false);
                g.BezierTo(new Point(left + 6, center.Y - 1), new Point(left + 9, center.Y + 2), new Point(left + 12, center.Y + 2), true, false);
            }
        }
        dc.DrawGeometry(null, new Pen(brush, 1.2), wave);
    }

    /// <summary>
    /// Draws a centre dot and four outlined leaves, each starting 2 from the centre and reaching
    /// twice the radius, rotated by 90 degrees each. A radius of 3 therefore spans 12 units
    /// overall.
    /// </summary>
    internal static void DrawFlourish(DrawingContext dc, Brush brush, Point center, double radius)
    {
        Pen pen = new(brush, 1);
        dc.DrawEllipse(brush, null, center, 1.5, 1.5);
        for (int i = 0; i < 4; i++)
        {
            dc.PushTransform(new RotateTransform(i * 90, center.X, center.Y));
            StreamGeometry leaf = new();
            using (StreamGeometryContext g = leaf.Open())
            {
                g.BeginFigure(new Point(center.X, center.Y - 2), false, true);
                g.BezierTo(new Point(center.X - radius, center.Y - radius),
                    new Point(center.X - radius / 2, center.Y - radius * 1.6),
                    new Point(center.X, center.Y - radius * 2), true, false);
                g.BezierTo(new Point(center.X + radius / 2, center.Y - radius * 1.6),
                    new Point(center.X + radius, center.Y - radius),
                    new Point(center.X, center.Y - 2), true, false);
            }
            dc.DrawGeometry(null, pen, leaf);
            dc.Pop();
        }
    }
}
