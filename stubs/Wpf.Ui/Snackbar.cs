/*
 * Stand-in for WPF-UI's snackbars (Wpf.Ui.Controls.Snackbar, SnackbarPresenter and
 * Wpf.Ui.SnackbarService): a short message shown in a presenter for its Timeout, with an optional
 * close button; a new one replaces the one on screen. The look is in Themes/Generic.xaml.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Controls
{
    public class Snackbar : ContentControl
    {
        public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
            nameof(Appearance), typeof(ControlAppearance), typeof(Snackbar), new PropertyMetadata(ControlAppearance.Secondary));
        public static readonly DependencyProperty TimeoutProperty = DependencyProperty.Register(
            nameof(Timeout), typeof(TimeSpan), typeof(Snackbar), new PropertyMetadata(TimeSpan.FromSeconds(2)));
        public static readonly DependencyProperty IsCloseButtonEnabledProperty = DependencyProperty.Register(
            nameof(IsCloseButtonEnabled), typeof(bool), typeof(Snackbar), new PropertyMetadata(true));
        public static readonly DependencyProperty ContentForegroundProperty = DependencyProperty.Register(
            nameof(ContentForeground), typeof(Brush), typeof(Snackbar), new PropertyMetadata(Brushes.Black));

        private readonly SnackbarPresenter presenter;
        private DispatcherTimer? timer;

        static Snackbar() =>
            DefaultStyleKeyProperty.OverrideMetadata(typeof(Snackbar), new FrameworkPropertyMetadata(typeof(Snackbar)));

        public Snackbar(SnackbarPresenter presenter) => this.presenter = presenter;

        public ControlAppearance Appearance { get => (ControlAppearance)GetValue(AppearanceProperty); set => SetValue(AppearanceProperty, value); }
        public TimeSpan Timeout { get => (TimeSpan)GetValue(TimeoutProperty); set => SetValue(TimeoutProperty, value); }
        public bool IsCloseButtonEnabled { get => (bool)GetValue(IsCloseButtonEnabledProperty); set => SetValue(IsCloseButtonEnabledProperty, value); }
        public Brush ContentForeground { get => (Brush)GetValue(ContentForegroundProperty); set => SetValue(ContentForegroundProperty, value); }

        /// <summary>Shows the snackbar in its presenter in place of the one on screen.</summary>
        public void Show(bool immediately = false) => presenter.Show(this);

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("PART_CloseButton") is ButtonBase close) close.Click += (_, _) => presenter.Hide(this);
        }

        internal void StartTimeout()
        {
            timer?.Stop();
            if (Timeout <= TimeSpan.Zero) return;
            timer = new DispatcherTimer { Interval = Timeout };
            timer.Tick += (_, _) => presenter.Hide(this);
            timer.Start();
        }

        internal void StopTimeout() => timer?.Stop();
    }

    /// <summary>Holds the snackbar on screen.</summary>
    public class SnackbarPresenter : ContentPresenter
    {
        public new Snackbar? Content { get => base.Content as Snackbar; private set => base.Content = value; }

        public void HideCurrent()
        {
            if (Content is { } current) Hide(current);
        }

        internal void Show(Snackbar snackbar)
        {
            Content?.StopTimeout();
            Content = snackbar;
            snackbar.StartTimeout();
        }

        internal void Hide(Snackbar snackbar)
        {
            snackbar.StopTimeout();
            if (ReferenceEquals(Content, snackbar)) Content = null;
        }
    }
}

namespace Wpf.Ui
{
    /// <summary>Shows snackbars in the presenter it was given; the callers give no title or icon.</summary>
    public class SnackbarService
    {
        private SnackbarPresenter? presenter;

        public void SetSnackbarPresenter(SnackbarPresenter contentPresenter) => presenter = contentPresenter;

        /// <summary>
        /// Title and icon are dropped in this stub, while WPF-UI's service sets them on the
        /// snackbar it shows. The flag passed to Show is also ignored here, so every snackbar
        /// replaces the one on screen at once, whereas WPF-UI queues a snackbar that is not shown
        /// immediately.
        /// </summary>
        public void Show(string? title, object message, ControlAppearance appearance, IconElement? icon, TimeSpan timeout)
        {
            if (presenter is null) throw new InvalidOperationException("No SnackbarPresenter has been set.");
            new Snackbar(presenter)
            {
                Content = message,
                Appearance = appearance,
                Timeout = timeout
            }.Show(true);
        }
    }
}
