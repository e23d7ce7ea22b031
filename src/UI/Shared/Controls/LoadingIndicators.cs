/*
 * Provides loading visuals. LoadingRegion stacks its content and a skeleton placeholder in one
 * grid cell and, while IsLoading is true, hides the content and shows the skeleton. The skeleton
 * paints rounded bars with a gradient whose transform slides sideways as a shimmer, and
 * LoadingSpinner is an icon that rotates continuously. Both animations run only while visible and
 * while system client-area animation is on, and are removed on unload.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MaterialDesignThemes.Wpf;

namespace ZalreLia.UI.Shared.Controls;

[System.Windows.Markup.ContentProperty(nameof(Content))]
public sealed class LoadingRegion : Grid
{
    /// <summary>
    /// Every change, including through a binding, calls UpdateState.
    /// </summary>
    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(LoadingRegion),
            new PropertyMetadata(false, (d, _) => ((LoadingRegion)d).UpdateState()));

    private readonly Decorator contentHost = new();
    private readonly SkeletonRows skeleton = new();

    public LoadingRegion()
    {
        Children.Add(contentHost);
        Children.Add(skeleton);
        skeleton.Visibility = Visibility.Collapsed;
    }

    public UIElement? Content
    {
        get => contentHost.Child;
        set => contentHost.Child = value;
    }

    public bool IsLoading
    {
        get => (bool)GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    private void UpdateState()
    {
        // Hidden rather than Collapsed keeps the content's layout size while the skeleton covers
        // it.
        contentHost.Visibility = IsLoading ? Visibility.Hidden : Visibility.Visible;
        skeleton.Visibility = IsLoading ? Visibility.Visible : Visibility.Collapsed;
    }

    private sealed class SkeletonRows : FrameworkElement
    {
        private readonly TranslateTransform sweep = new();
        /// <summary>
        /// Absolute mapping makes the gradient band 240 units wide whatever each bar's size, so all
        /// bars share one band moving across the element.
        /// </summary>
        private readonly LinearGradientBrush fill = new()
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(0, 0),
            EndPoint = new Point(240, 0),
            GradientStops = new GradientStopCollection
            {
                new GradientStop(Color.FromRgb(0xE4, 0xE7, 0xEA), 0),
                new GradientStop(Color.FromRgb(0xF8, 0xF9, 0xFA), 0.5),
                new GradientStop(Color.FromRgb(0xE4, 0xE7, 0xEA), 1)
            }
        };

        public SkeletonRows()
        {
            ClipToBounds = true;
            fill.Transform = sweep;
            SizeChanged += delegate { Animate(); };
            IsVisibleChanged += delegate { Animate(); };
            Loaded += delegate { Animate(); };
            Unloaded += delegate { sweep.BeginAnimation(TranslateTransform.XProperty, null); };
        }

        private void Animate()
        {
            // Clearing first stops animations from stacking. Parking the band at -240 leaves bars
            // in the plain edge color when no animation restarts.
            sweep.BeginAnimation(TranslateTransform.XProperty, null);
            sweep.X = -240;
            if (IsLoaded && IsVisible && ActualWidth > 0 && SystemParameters.ClientAreaAnimation)
            {
                sweep.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(-120, ActualWidth, TimeSpan.FromSeconds(1.6))
                    { RepeatBehavior = RepeatBehavior.Forever });
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            dc.DrawRectangle(Brushes.White, null, new Rect(RenderSize));
            // Bars span the width minus a 16-unit margin on each side; under 32 units, only the
            // white background is drawn.
            var width = Math.Max(0, ActualWidth - 32);
            if (width < 32)
                return;
            for (var index = 0; index < 7; index++)
            {
                // The first row is a 10-high header at y 14, and later rows are 12 high and 55
                // apart from y 48, so row 3 sits at 48 + 2×55 = 158. Rows reaching past the height
                // are dropped.
                var y = index == 0 ? 14.0 : 48 + (index - 1) * 55;
                var height = index == 0 ? 10.0 : 12;
                if (y + height > ActualHeight)
                    break;
                // Even rows fill 76% and odd rows 90% of each column's share; columns start at 0,
                // 48% and 77% of the width.
                var amount = index % 2 == 0 ? 0.76 : 0.9;
                dc.DrawRoundedRectangle(fill, null,
                    new Rect(16, y, width * 0.43 * amount, height), 4, 4);
                dc.DrawRoundedRectangle(fill, null,
                    new Rect(16 + width * 0.48, y, width * 0.21 * amount, height), 4, 4);
                dc.DrawRoundedRectangle(fill, null,
                    new Rect(16 + width * 0.77, y, width * 0.23 * amount, height), 4, 4);
            }
        }
    }
}

public sealed class LoadingSpinner : PackIcon
{
    private readonly RotateTransform rotation = new();

    public LoadingSpinner()
    {
        Kind = PackIconKind.LoaderSpinner;
        Width = Height = 36;
        Foreground = new SolidColorBrush(Color.FromRgb(0x17, 0x5D, 0x4C));
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        VerticalAlignment = System.Windows.VerticalAlignment.Center;
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = rotation;
        IsHitTestVisible = false;
        IsVisibleChanged += delegate { UpdateAnimation(); };
        Loaded += delegate { UpdateAnimation(); };
        Unloaded += delegate { rotation.BeginAnimation(RotateTransform.AngleProperty, null); };
    }

    private void UpdateAnimation()
    {
        // Cleared before restarting, so repeated Loaded or visibility events never stack
        // rotations.
        rotation.BeginAnimation(RotateTransform.AngleProperty, null);
        if (IsVisible && SystemParameters.ClientAreaAnimation)
        {
            rotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1))
                { RepeatBehavior = RepeatBehavior.Forever });
        }
    }
}
