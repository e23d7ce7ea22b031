/*
 * Draws a three-slider mixer glyph whose knobs slide along their rails when the attached
 * NavigationIconMotion.IsInteractionActive flag turns on, and then settle back. Each knob's
 * displacement is a private double dependency property registered with AffectsRender, so animating
 * it makes OnRender redraw the knob at its rest position plus the offset. UpdateInteraction is the
 * single entry point: lifecycle events and the attached property's change callback both call it.
 * It then starts the keyframe run, blends any leftover offset back to zero, or clears the
 * animations when the control is unloaded, hidden or client-area animation is turned off in the
 * system.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Wpf.Ui.Controls;

namespace ZalreLia.UI.Shared.Controls;

/// <summary>
/// Paints Fluent System Regular 24 "MixerHorizontal" as three independent
/// sliders. A common transform still animates only transform properties.
/// </summary>
public sealed class MixerIcon : IconElement
{
    /// <summary>
    /// One offset per slider, indexed in step with RestPositions and Travel; index 0 is the top
    /// rail, drawn at y 5, then 12 and 19.
    /// </summary>
    private static readonly DependencyProperty[] SliderOffsets =
    [
        RegisterOffset("TopOffset"),
        RegisterOffset("MiddleOffset"),
        RegisterOffset("BottomOffset")
    ];

    // Rest positions are tuned from the official icon's outlined knobs.
    private static readonly double[] RestPositions = [13, 6, 18];
    /// <summary>
    /// Peak displacement per slider in 24-unit grid coordinates; the signs differ so neighbouring
    /// knobs move in opposite directions, e.g. the top knob goes from 13 to 7 while the middle one
    /// goes from 6 to 16.
    /// </summary>
    private static readonly double[] Travel = [-6, 10, -8];

    public MixerIcon()
    {
        Width = Height = 22;
        IsHitTestVisible = false;
        Focusable = false;

        // Loaded and IsVisibleChanged re-run the state check, so a flag already set before the
        // icon appeared still starts the motion; Unloaded only stops animations.
        Loaded += (_, _) => UpdateInteraction();
        Unloaded += (_, _) => ResetAnimation();
        IsVisibleChanged += (_, _) => UpdateInteraction();
    }

    private static DependencyProperty RegisterOffset(string name) =>
        DependencyProperty.Register(
            name,
            typeof(double),
            typeof(MixerIcon),
            new FrameworkPropertyMetadata(
                0d,
                FrameworkPropertyMetadataOptions.AffectsRender));

    internal void UpdateInteraction()
    {
        if (!IsLoaded || !IsVisible || !SystemParameters.ClientAreaAnimation)
        {
            ResetAnimation();
            return;
        }

        for (var i = 0; i < SliderOffsets.Length; i++)
        {
            // Reads the effective value, which includes any running animation, so both branches
            // start from where the knob is actually drawn.
            var current = (double)GetValue(SliderOffsets[i]);
            if (!NavigationIconMotion.GetIsInteractionActive(this))
            {
                // Clearing first drops the knob to its base value of 0, and the 100 ms blend below
                // then starts from the captured position, so no jump is visible; an offset already
                // within .001 of rest is simply left cleared.
                BeginAnimation(SliderOffsets[i], null);
                if (Math.Abs(current) > .001)
                {
                    BeginAnimation(
                        SliderOffsets[i],
                        new DoubleAnimation(
                                current,
                                0,
                                TimeSpan.FromMilliseconds(100))
                            {
                                EasingFunction = new CubicEase
                                {
                                    EasingMode = EasingMode.EaseOut
                                },
                                FillBehavior = FillBehavior.Stop
                            });
                }
                continue;
            }

            var animation = new DoubleAnimationUsingKeyFrames
            {
                FillBehavior = FillBehavior.Stop
            };
            // Keyframe times are staggered 35 ms per slider: the top slider (i 0) reaches -6 at
            // 170 ms, overshoots to +0.5 at 330 ms and rests at 0 at 460 ms, while the bottom
            // slider's frames land at 240, 400 and 530 ms. FillBehavior.Stop then hands back the
            // base value 0, which matches the last frame.
            animation.KeyFrames.Add(Frame(current, 0));
            animation.KeyFrames.Add(Frame(Travel[i], 170 + i * 35));
            animation.KeyFrames.Add(
                Frame(-Math.Sign(Travel[i]) * .5, 330 + i * 35));
            animation.KeyFrames.Add(Frame(0, 460 + i * 35));
            // SnapshotAndReplace, together with the first frame at the current value, lets a
            // re-trigger during the motion continue from the knob's present position.
            BeginAnimation(
                SliderOffsets[i],
                animation,
                HandoffBehavior.SnapshotAndReplace);
        }
    }

    private static EasingDoubleKeyFrame Frame(double value, int milliseconds) =>
        new(
            value,
            KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(milliseconds)),
            new CubicEase { EasingMode = EasingMode.EaseOut });

    private void ResetAnimation()
    {
        foreach (var offset in SliderOffsets)
        {
            BeginAnimation(offset, null);
        }
    }

    /// <summary>
    /// The base class expects a child element; an empty one is returned because all drawing happens
    /// in OnRender.
    /// </summary>
    protected override UIElement InitializeChildren() => new FrameworkElement();

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Under high contrast the system window-text brush replaces Foreground, so the strokes
        // follow the contrast theme.
        var pen = new Pen(
            SystemParameters.HighContrast
                ? SystemColors.WindowTextBrush
                : Foreground,
            1.4)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round
        };

        // Geometry is authored on a 24 by 24 grid and scaled to the actual size, 22 by default, so
        // the 1.4 stroke width scales with it.
        drawingContext.PushTransform(
            new ScaleTransform(ActualWidth / 24, ActualHeight / 24));
        for (var i = 0; i < SliderOffsets.Length; i++)
        {
            var centreX =
                RestPositions[i] + (double)GetValue(SliderOffsets[i]);
            var y = 5 + i * 7;
            // Each rail stops 1.7 units short of the knob centre on both sides, which is exactly
            // the half-width of the 3.4-wide knob rectangle, so the rail meets the knob outline
            // instead of crossing through it.
            drawingContext.DrawLine(pen, new Point(2, y), new Point(centreX - 1.7, y));
            drawingContext.DrawLine(pen, new Point(centreX + 1.7, y), new Point(22, y));
            drawingContext.DrawRoundedRectangle(
                null,
                pen,
                new Rect(centreX - 1.7, y - 2.8, 3.4, 5.6),
                1.1,
                1.1);
        }
        drawingContext.Pop();
    }
}
