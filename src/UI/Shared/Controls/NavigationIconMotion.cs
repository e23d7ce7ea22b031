/*
 * Adds a short hover-driven motion to navigation icons through one public attached flag,
 * IsInteractionActive. Its change callback hands MixerIcon and ServiceResponseIcon to their own
 * UpdateInteraction. For any other IconElement it lazily creates a MotionState, stores it in a
 * private attached property and asks it to update. MotionState inserts scale, rotate and translate
 * transforms after the icon's existing RenderTransform and drives them with brief keyframe
 * animations. These are chosen by the SymbolIcon's symbol, or fall back to a generic lift when the
 * symbol is not listed or UseGenericMotion is set. Turning the flag off blends every transform
 * back to rest over 100 ms.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Wpf.Ui.Controls;

namespace ZalreLia.UI.Shared.Controls;

public static class NavigationIconMotion
{
    /// <summary>
    /// Setting this to true starts the icon's motion and false settles it; the callback runs only
    /// when the value actually changes.
    /// </summary>
    public static readonly DependencyProperty IsInteractionActiveProperty =
        DependencyProperty.RegisterAttached(
            "IsInteractionActive",
            typeof(bool),
            typeof(NavigationIconMotion),
            new PropertyMetadata(false, OnInteractionChanged));

    /// <summary>
    /// When true on an icon, the per-symbol table is skipped and the generic lift is always used.
    /// </summary>
    internal static readonly DependencyProperty UseGenericMotionProperty =
        DependencyProperty.RegisterAttached(
            "UseGenericMotion",
            typeof(bool),
            typeof(NavigationIconMotion),
            new PropertyMetadata(false));

    /// <summary>
    /// Holds one MotionState per icon, so its transforms and event handlers are created only once
    /// however often the flag toggles.
    /// </summary>
    private static readonly DependencyProperty MotionStateProperty =
        DependencyProperty.RegisterAttached(
            nameof(MotionState),
            typeof(MotionState),
            typeof(NavigationIconMotion));

    public static bool GetIsInteractionActive(DependencyObject element) =>
        (bool)element.GetValue(IsInteractionActiveProperty);

    public static void SetIsInteractionActive(
        DependencyObject element,
        bool value) =>
        element.SetValue(IsInteractionActiveProperty, value);

    private static void OnInteractionChanged(
        DependencyObject sender,
        DependencyPropertyChangedEventArgs e)
    {
        if (sender is MixerIcon mixerIcon)
        {
            mixerIcon.UpdateInteraction();
            return;
        }

        if (sender is ServiceResponseIcon serviceIcon)
        {
            serviceIcon.UpdateInteraction();
            return;
        }

        // Elements that are not IconElements get no motion state, so the flag has no visual effect
        // on them.
        if (sender is not IconElement icon) return;

        // The first change on an icon creates and attaches its state; later changes reuse it.
        var state = (MotionState?)icon.GetValue(MotionStateProperty);
        if (state is null)
        {
            state = new MotionState(icon);
            icon.SetValue(MotionStateProperty, state);
        }
        state.Update();
    }

    private sealed class MotionState
    {
        private readonly IconElement icon;
        private readonly ScaleTransform scale = new();
        private readonly RotateTransform rotation = new();
        private readonly TranslateTransform offset = new();

        /// <summary>
        /// The icon's own transform is kept as the first child, so any scale or offset it already
        /// carries still applies and the motion transforms compose after it. With the origin at the
        /// centre, scaling and rotation pivot around the icon's middle rather than its top-left
        /// corner.
        /// </summary>
        public MotionState(IconElement icon)
        {
            this.icon = icon;
            var transformGroup = new TransformGroup();
            transformGroup.Children.Add(icon.RenderTransform);
            transformGroup.Children.Add(scale);
            transformGroup.Children.Add(rotation);
            transformGroup.Children.Add(offset);
            icon.RenderTransformOrigin = new Point(.5, .5);
            icon.RenderTransform = transformGroup;

            // These handlers repeat the check when the icon is loaded or shown, so a flag set
            // while it was hidden still takes effect; they are attached only once because
            // MotionState is created once per icon.
            icon.Loaded += (_, _) => Update();
            icon.Unloaded += (_, _) => Reset();
            icon.IsVisibleChanged += (_, _) => Update();
        }

        public void Update()
        {
            // If client-area animation is disabled in the system, or the icon is not on screen,
            // animations are cleared outright rather than played.
            if (!icon.IsLoaded || !icon.IsVisible ||
                !SystemParameters.ClientAreaAnimation)
            {
                Reset();
                return;
            }

            if (!NavigationIconMotion.GetIsInteractionActive(icon))
            {
                // Several icons can have entered this state independently.
                // Settle each animatable rather than writing static values:
                // that removes the stale animation while preserving and
                // blending out any interrupted motion.
                Settle(scale, ScaleTransform.ScaleXProperty, 1);
                Settle(scale, ScaleTransform.ScaleYProperty, 1);
                Settle(rotation, RotateTransform.AngleProperty, 0);
                Settle(offset, TranslateTransform.XProperty, 0);
                Settle(offset, TranslateTransform.YProperty, 0);
                return;
            }

            // UseGenericMotion is checked before the symbol, so it overrides a tailored entry.
            if ((bool)icon.GetValue(UseGenericMotionProperty))
            {
                AnimateGeneric();
                return;
            }

            // Each pose is (milliseconds, value), and every animation already begins from the
            // current value at 0 ms. For Eye24 the angle swings to -14 degrees at 120 ms, back
            // past rest to 7 at 270 ms and ends at 0 at 420 ms. Properties a case does not animate
            // keep whatever animation they already have.
            if (icon is SymbolIcon { Symbol: var symbol })
            {
                switch (symbol)
                {
                    case SymbolRegular.Save24: // heart
                        Animate(offset, TranslateTransform.YProperty,
                            (110, -2.5), (260, 0), (330, -.6), (420, 0));
                        Animate(scale, ScaleTransform.ScaleXProperty,
                            (110, 1.06), (260, 1), (420, 1));
                        Animate(scale, ScaleTransform.ScaleYProperty,
                            (110, 1.06), (260, 1), (420, 1));
                        return;

                    case SymbolRegular.Eye24: // reveal
                        Animate(rotation, RotateTransform.AngleProperty,
                            (120, -14), (270, 7), (420, 0));
                        return;

                    case SymbolRegular.Cart24: // basket
                        Animate(rotation, RotateTransform.AngleProperty,
                            (90, -9), (190, 9), (290, -4), (410, 0));
                        Animate(offset, TranslateTransform.YProperty,
                            (140, -1.5), (410, 0));
                        return;

                    case SymbolRegular.MailInbox24: // incoming mail
                        Animate(rotation, RotateTransform.AngleProperty,
                            (140, -10), (300, 3), (440, 0));
                        Animate(scale, ScaleTransform.ScaleXProperty,
                            (140, .88), (300, 1.03), (440, 1));
                        return;

                    case SymbolRegular.MailRead24: // open mail
                    case SymbolRegular.MailMultiple24: // multiple mail
                        Animate(rotation, RotateTransform.AngleProperty,
                            (130, -7), (280, 3), (420, 0));
                        Animate(scale, ScaleTransform.ScaleYProperty,
                            (130, .94), (280, 1.03), (420, 1));
                        return;

                    case SymbolRegular.Notebook24: // record
                        Animate(scale, ScaleTransform.ScaleXProperty,
                            (120, 1.08), (250, .98), (400, 1));
                        Animate(scale, ScaleTransform.ScaleYProperty,
                            (120, 1.12), (250, .98), (400, 1));
                        return;

                    case SymbolRegular.ReadingList24: // shelved book
                        Animate(offset, TranslateTransform.YProperty,
                            (120, -2.5), (280, 0), (430, 0));
                        Animate(rotation, RotateTransform.AngleProperty,
                            (120, -8), (280, 5), (430, 0));
                        return;

                    case SymbolRegular.Stack24: // return book
                        Animate(offset, TranslateTransform.YProperty,
                            (140, -1.5), (300, 0), (440, 0));
                        Animate(scale, ScaleTransform.ScaleXProperty,
                            (140, 1.09), (300, .98), (440, 1));
                        Animate(scale, ScaleTransform.ScaleYProperty,
                            (140, 1.05), (300, .98), (440, 1));
                        return;

                    case SymbolRegular.Chat24: // dialogue
                        Animate(scale, ScaleTransform.ScaleXProperty,
                            (160, 1.12), (310, .97), (440, 1));
                        Animate(scale, ScaleTransform.ScaleYProperty,
                            (160, 1.12), (310, .97), (440, 1));
                        return;

                    case SymbolRegular.Send24: // sent message
                        Animate(rotation, RotateTransform.AngleProperty,
                            (130, 8), (290, -4), (430, 0));
                        Animate(offset, TranslateTransform.YProperty,
                            (130, -1.5), (430, 0));
                        return;

                    case SymbolRegular.Home24: // home
                        Animate(scale, ScaleTransform.ScaleXProperty,
                            (100, 1.1), (210, 1), (320, 1.06), (460, 1));
                        Animate(scale, ScaleTransform.ScaleYProperty,
                            (100, 1.1), (210, 1), (320, 1.06), (460, 1));
                        return;

                    case SymbolRegular.VideoClip24: // camera
                        Animate(offset, TranslateTransform.XProperty,
                            (160, 3), (310, -.5), (440, 0));
                        Animate(scale, ScaleTransform.ScaleXProperty,
                            (160, 1.06), (310, .98), (440, 1));
                        return;

                    case SymbolRegular.Bookmark24: // stored page
                        Animate(rotation, RotateTransform.AngleProperty,
                            (230, 32), (430, 0));
                        return;
                }
            }

            // Icons that are not SymbolIcons, and symbols with no case, fall through to the
            // generic lift.
            AnimateGeneric();
        }

        private void AnimateGeneric()
        {
            // A small universal lift prevents a newly introduced Navigation
            // glyph from becoming visually inert before a tailored wrapper is
            // designed.
            Animate(offset, TranslateTransform.YProperty,
                (140, -2), (300, .4), (440, 0));
            // Traced through, the icon rises 2 units and grows to 110% by 140 ms, dips slightly
            // past rest (0.4 down, 98%) by 300 ms and comes to rest at 440 ms.
            Animate(scale, ScaleTransform.ScaleXProperty,
                (140, 1.1), (300, .98), (440, 1));
            Animate(scale, ScaleTransform.ScaleYProperty,
                (140, 1.1), (300, .98), (440, 1));
        }

        private static void Animate(
            Animatable target,
            DependencyProperty property,
            params (int milliseconds, double value)[] poses)
        {
            // FillBehavior.Stop releases the property when the run ends. Every pose list ends on
            // the rest value (1 for scale, 0 for angle and offset), which is also the untouched
            // base value, so releasing causes no jump.
            var animation = new DoubleAnimationUsingKeyFrames
            {
                FillBehavior = FillBehavior.Stop
            };
            // The frame at 0 ms captures the live, possibly mid-animation value, so together with
            // SnapshotAndReplace a rapid re-trigger continues smoothly instead of restarting from
            // rest.
            animation.KeyFrames.Add(
                Frame((double)target.GetValue(property), 0));
            foreach (var (time, value) in poses)
            {
                animation.KeyFrames.Add(Frame(value, time));
            }
            target.BeginAnimation(
                property,
                animation,
                HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// Every frame uses ease-out, so each leg decelerates into its pose.
        /// </summary>
        private static EasingDoubleKeyFrame Frame(
            double value, int milliseconds) =>
            new(
                value,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(milliseconds)),
                new CubicEase { EasingMode = EasingMode.EaseOut });

        private static void Settle(
            Animatable target,
            DependencyProperty property,
            double restingValue)
        {
            // Reads the effective value, including any running animation, before clearing it, so
            // the 100 ms blend starts from that point; a difference of .001 or less counts as
            // already at rest and is left with no animation.
            var current = (double)target.GetValue(property);
            target.BeginAnimation(property, null);
            if (Math.Abs(current - restingValue) <= .001) return;

            target.BeginAnimation(
                property,
                new DoubleAnimation(
                    current,
                    restingValue,
                    TimeSpan.FromMilliseconds(100))
                {
                    EasingFunction = new CubicEase
                    {
                        EasingMode = EasingMode.EaseOut
                    },
                    FillBehavior = FillBehavior.Stop
                });
        }

        private void Reset()
        {
            // Unlike Settle, this clears every animation without blending, so the transforms snap
            // to their base values; it runs when the icon unloads or hides, or when animations are
            // disabled.
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            offset.BeginAnimation(TranslateTransform.XProperty, null);
            offset.BeginAnimation(TranslateTransform.YProperty, null);
        }
    }
}
