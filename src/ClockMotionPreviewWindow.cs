/*
 * Shows a resizable popup that previews how the board clock moves to reduce burn-in, with
 * simulated time running 30 times faster than real time. The constructor builds the whole visual
 * tree in code: a header, an explanatory note above the preview, and a close button. On Loaded the
 * preview is configured and a stopwatch and a 100 ms timer start. Each tick passes the scaled
 * elapsed time to the preview. On Closed the timer and stopwatch stop and the preview's motion and
 * media are released.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using ZalreLia.Controls;
using ZalreLia.Models;
using ZalreLia.UI.Shared.Controls;

namespace ZalreLia;

sealed class ClockMotionPreviewWindow : CPopupWindowBase
{
	/// <summary>
	/// The preview is created with the window and lives as long as it does; Apply and UpdateClock
	/// act on this single instance.
	/// </summary>
	private readonly BoardBackgroundView preview = new BoardBackgroundView();
	private readonly System.Diagnostics.Stopwatch elapsed = new();
	/// <summary>
	/// The 100 ms interval only sets how often the scaled time is pushed to the preview; the time
	/// speed comes from the multiplier in Tick.
	/// </summary>
	private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(100) };

	internal bool IsPreviewRunning => timer.IsEnabled;

	internal ClockMotionPreviewWindow(Brush background, BoardClockTimeFormat timeFormat, BoardClockDateFormat dateFormat, BoardClockProtection protection, string fontFamily = "Segoe UI", ResourceDictionary? previewResources = null) : base(false)
	{
		// The supplied dictionary is merged before any FindResource call below, so it can provide
		// those keys; FindResource throws if a key is found nowhere.
		if (previewResources != null)
			Resources.MergedDictionaries.Add(previewResources);
		Title = "時計の動きを確認";
		Width = 900;
		Height = 600;
		MinWidth = 360;
		MinHeight = 300;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		ShowInTaskbar = false;
		WindowStyle = WindowStyle.None;
		AllowsTransparency = true;
		Background = Brushes.Transparent;
		FontFamily = new FontFamily("YuGothic");
		ResizeMode = ResizeMode.CanResize;
		// With WindowStyle None and CaptionHeight 0 there is no system title bar, so the header
		// grid carries the mouse handler, and the 5 px resize border keeps the window resizable.
		WindowChrome.SetWindowChrome(this, new WindowChrome { CaptionHeight = 0, ResizeBorderThickness = new Thickness(5), GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false });

		var shell = new Border { Background = Brushes.White, BorderThickness = new Thickness(1), CornerRadius = (CornerRadius)FindResource("AppDialogCornerRadius") };
		shell.SetResourceReference(Border.BorderBrushProperty, "AppBorderBrush");
		var grid = new Grid();
		grid.RowDefinitions.Add(new RowDefinition { Height = (GridLength)FindResource("AppDialogHeaderHeight") });
		grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
		var header = new Grid { Background = Brushes.Transparent };
		header.MouseLeftButtonDown += DialogHeaderMouseLeftButtonDown;
		header.Children.Add(new TextBlock { Text = Title, Style = (Style)FindResource("AppDialogTitleStyle") });
		var close = new Button { Style = (Style)FindResource("AppDialogCloseButton"), Content = new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.Close, Style = (Style)FindResource("AppDialogCloseIcon") } };
		AutomationProperties.SetName(close, Properties.Resources.DoClose);
		close.Click += delegate { Close(); };
		header.Children.Add(close);
		grid.Children.Add(header);
		var content = new DockPanel { Margin = new Thickness(20, 0, 20, 0) };
		Grid.SetRow(content, 1);
		grid.Children.Add(content);
		// With protection off the note tells the user that nothing moves; otherwise it says the
		// clock moves every 2 seconds here instead of every minute.
		var note = new TextBlock { Text = protection == BoardClockProtection.Off ? "焼き付き軽減はOFFです。設定で「位置を移動」を選ぶと動きを確認できます。" : "確認用に2秒ごとに移動します（実際は1分ごと）。ウィンドウの大きさも変更できます。", Foreground = Brushes.Black, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 12) };
		DockPanel.SetDock(note, Dock.Top);
		content.Children.Add(note);
		var ok = new Button { Content = Properties.Resources.DoClose, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Width = 150, Height = 40, Style = (Style)FindResource("TextButton") };
		ok.Click += delegate { Close(); };
		Grid.SetRow(ok, 2);
		grid.Children.Add(ok);
		content.Children.Add(preview);
		shell.Child = grid;
		Content = shell;
		// The stopwatch restarts only after Apply, so simulated time begins at zero once the
		// preview is configured.
		Loaded += delegate { preview.Apply(BoardBackgroundKind.Color, "", background, 100, true, BoardMediaLayout.Fill, timeFormat, dateFormat, protection, fontFamily); elapsed.Restart(); timer.Start(); };
		timer.Tick += Tick;
		// The timer stops before the media is released, so no later Tick reaches a preview that
		// has already been torn down.
		Closed += delegate { timer.Stop(); timer.Tick -= Tick; elapsed.Stop(); preview.SuspendClockMotion(); preview.ReleaseMedia(); };
		// Escape is caught in the preview phase and marked handled, so the window closes before a
		// focused child can consume the key.
		PreviewKeyDown += delegate (object _, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Escape)
			{
				e.Handled = true;
				Close();
			}
		};
	}

	/// <summary>
	/// Elapsed ticks are multiplied by 30: 2 real seconds become 60 seconds, which matches the
	/// note's "every 2 seconds instead of every minute".
	/// </summary>
	private void Tick(object? sender, EventArgs e)
		=> preview.UpdateClock(TimeSpan.FromTicks(elapsed.Elapsed.Ticks * 30));
}
