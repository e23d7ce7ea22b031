/*
 * Builds the mode picker entirely in code: a header with a close button, a scrolling grid with one
 * card for each entry of Choices, and a Dismiss button at the bottom. Each card shows a radio
 * mark, a title, two microphone figures with signal bars and a description. The card for the
 * current mode is drawn as selected. Clicking a card only raises ModeChosen with that card's mode.
 * Closing, focusing and any later redraw are left to the host, which reads Close, Dismiss,
 * CurrentButton and ModeButtons.
 */
namespace ZalreLia.UI.Dialogs.RecordingSettings;

using System.Windows.Automation;
using MaterialDesignThemes.Wpf;
using ZalreLia.Audio.Mixer;
using ZalreLia.Controls;

/// <summary>半二重方式の切り替え画面</summary>
internal sealed class MixerCrosstalkPickerView : System.Windows.Controls.Border
{
    internal const string Heading = "マイク間の回り込み対策";
    /// <summary>
    /// The four numbers are bar heights: microphone A's orange and blue signals, then microphone
    /// B's. AddBars skips 0 and draws 22 and 13 distinctly; any other height gets the faint
    /// three-bar form. Entry order is card order.
    /// </summary>
    private static readonly MixerCrosstalkPickerView.Choice[] Choices =
    [
        new(MixerCrosstalkMode.Off, "抑制なし", "両方のマイクに入った声をそのまま送る", 22, 13, 13, 22),
        new(MixerCrosstalkMode.SpectralReduction, "同時発話を残す", "両方の声を残し、回り込みを弱める", 22, 6, 6, 22),
        new(MixerCrosstalkMode.StrongestMicrophone, "同じ声は1本で拾う", "同じ声を拾ったマイクから、声ごとに1本を選ぶ", 22, 0, 0, 22),
        new(MixerCrosstalkMode.SingleMicrophonePriority, "全体で1本を優先する", "最も音が強いマイクを優先し、ほかを大きく下げる", 22, 0, 0, 6),
    ];
    private static readonly System.Windows.Media.Brush Orange = MixerConsoleStyle.Color("#D66709");
    private static readonly System.Windows.Media.Brush Blue = MixerConsoleStyle.Color("#176FD1");

    /// <summary>
    /// Holds the cards in Choices order, so index 0 is always the Off card.
    /// </summary>
    internal IReadOnlyList<System.Windows.Controls.Button> ModeButtons { get; }
    /// <summary>
    /// Set to the card whose mode equals the constructor's current value; it stays null when no
    /// card matches.
    /// </summary>
    internal System.Windows.Controls.Button CurrentButton { get; }
    internal System.Windows.Controls.Button Close { get; }
    internal System.Windows.Controls.Button Dismiss { get; }

    /// <summary>確認前の選択名</summary>
    internal static string TitleFor(MixerCrosstalkMode mode) =>
        Choices.First(choice => choice.Mode == mode).Title;

    /// <summary>
    /// Raised with the clicked card's mode; the view never updates its own selected drawing, so the
    /// host must act on it.
    /// </summary>
    internal event System.Action<MixerCrosstalkMode>? ModeChosen;

    internal MixerCrosstalkPickerView(MixerCrosstalkMode current)
    {
        MixerDialogPresentation.Surface(this);
        var root = new System.Windows.Controls.Grid();
        // The header and Dismiss rows size to their content, and the middle row takes all
        // remaining height for the scrolling cards.
        root.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
        root.RowDefinitions.Add(new());
        root.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
        // Header also hands back its close button through the out parameter, which is exposed as
        // Close for the host to wire.
        root.Children.Add(MixerDialogPresentation.Header(Heading, out var close));
        Close = close;

        var cards = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        var buttons = new List<System.Windows.Controls.Button>(Choices.Length);
        foreach (var choice in Choices)
        {
            var selected = choice.Mode == current;
            var button = CreateCard(choice, selected);
            // foreach gives each iteration its own choice variable, so every handler reports its
            // own card's mode rather than the last one.
            button.Click += (_, _) => ModeChosen?.Invoke(choice.Mode);
            cards.Children.Add(button);
            buttons.Add(button);
            if (selected) CurrentButton = button;
        }
        ModeButtons = buttons;

        var scroll = new System.Windows.Controls.ScrollViewer
        {
            Content = cards,
            Margin = new(12, 8, 12, 8),
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled
        };
        // Below a width of 470 the grid drops to one column: 469 gives one card per row, while 470
        // or more gives two. Horizontal scrolling is disabled, so narrow cards wrap their text
        // instead of overflowing.
        scroll.SizeChanged += (_, args) =>
            cards.Columns = args.NewSize.Width >= 470 ? 2 : 1;
        System.Windows.Controls.Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        // IsCancel makes the Escape key activate this button, so Escape takes the same path as a
        // click.
        Dismiss = new System.Windows.Controls.Button
        {
            Content = "閉じる",
            IsCancel = true,
            ToolTip = "方式を変更せず閉じる",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            MinWidth = 92,
            Margin = new(16, 0, 16, 14)
        };
        MixerConsoleStyle.Button(Dismiss);
        // The style is looked up by resource key and applied after the shared Button styling call,
        // so it follows later changes to that resource.
        Dismiss.SetResourceReference(System.Windows.FrameworkElement.StyleProperty, "AccentTextButton");
        System.Windows.Controls.Grid.SetRow(Dismiss, 2);
        root.Children.Add(Dismiss);
        Child = root;
    }

    private static System.Windows.Controls.Button CreateCard(Choice choice, bool selected)
    {
        var stack = new System.Windows.Controls.Grid();
        stack.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });
        stack.RowDefinitions.Add(new());
        stack.RowDefinitions.Add(new() { Height = System.Windows.GridLength.Auto });

        // 名前、マイク二つの順に読めるように置く
        var heading = new System.Windows.Controls.DockPanel();
        var radio = new System.Windows.Controls.Grid
        {
            Width = 17, Height = 17, Margin = new(0, 0, 8, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // A selected card gets the accent brush for both the radio ring and an 8-unit inner dot;
        // an unselected card gets only a muted ring.
        var radioColor = selected ? MixerConsoleStyle.Accent : MixerConsoleStyle.Muted;
        radio.Children.Add(new System.Windows.Shapes.Ellipse { Stroke = radioColor, StrokeThickness = 1.5 });
        if (selected) radio.Children.Add(new System.Windows.Shapes.Ellipse { Fill = radioColor, Width = 8, Height = 8 });
        heading.Children.Add(radio);
        heading.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = choice.Title, FontSize = 16, FontWeight = System.Windows.FontWeights.SemiBold,
            TextWrapping = System.Windows.TextWrapping.Wrap
        });
        stack.Children.Add(heading);

        var signals = new System.Windows.Controls.Primitives.UniformGrid
        {
            Columns = 2,
            Margin = new(0, 7, 0, 7),
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        signals.Children.Add(Microphone("マイクA", choice.AOrange, choice.ABlue));
        // Only the single-microphone-priority card mutes microphone B's icon, matching its faint
        // 6-high blue bars.
        signals.Children.Add(Microphone("マイクB", choice.BOrange, choice.BBlue, dimmed: choice.Mode == MixerCrosstalkMode.SingleMicrophonePriority));
        System.Windows.Controls.Grid.SetRow(signals, 1);
        stack.Children.Add(signals);

        var description = new System.Windows.Controls.TextBlock
        {
            Text = choice.Description,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            FontSize = 13,
            Foreground = MixerConsoleStyle.Muted
        };
        System.Windows.Controls.Grid.SetRow(description, 2);
        stack.Children.Add(description);

        // The border is 2 wide on the selected card and 1 on the others.
        var button = new System.Windows.Controls.Button
        {
            Content = stack,
            Margin = new(4),
            Padding = new(12, 9, 12, 9),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalAlignment = System.Windows.VerticalAlignment.Stretch,
            BorderBrush = radioColor,
            BorderThickness = new(selected ? 2 : 1),
            Foreground = MixerConsoleStyle.Foreground,
            ToolTip = choice.Description
        };
        MixerConsoleStyle.Button(button);
        // Unselected cards have their border replaced with the plain border brush after the shared
        // styling call; the selected card keeps the accent brush.
        if (!selected) button.BorderBrush = MixerConsoleStyle.Border;
        // Screen readers get the title as the name and the description as help text, and only the
        // selected card reports the "選択中" status.
        AutomationProperties.SetName(button, choice.Title);
        AutomationProperties.SetHelpText(button, choice.Description);
        if (selected) AutomationProperties.SetItemStatus(button, "選択中");
        return button;
    }

    private static System.Windows.Controls.StackPanel Microphone(string name, int orangeHeight, int blueHeight, bool dimmed = false)
    {
        var panel = new System.Windows.Controls.StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        panel.Children.Add(new PackIcon
        {
            Kind = PackIconKind.Microphone, Width = 25, Height = 25,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Foreground = dimmed ? MixerConsoleStyle.Muted : MixerConsoleStyle.Foreground
        });
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = name, FontSize = 12, HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });
        var signal = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Height = 26,
            Margin = new(0, 4, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        // Within each microphone the orange row is drawn to the left of the blue row.
        AddBars(signal, orangeHeight, Orange);
        AddBars(signal, blueHeight, Blue);
        panel.Children.Add(signal);
        return panel;
    }

    private static void AddBars(System.Windows.Controls.Panel signal, int height, System.Windows.Media.Brush brush)
    {
        // A height of zero adds no row, so that microphone shows only the other colour's bars.
        if (height == 0) return;
        // Opacity is 1 for a height of 22, 0.63 for 13 and 0.42 for anything else. For example, a
        // height of 6 gives 0.42.
        var row = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new(3, 0, 3, 0),
            Opacity = height == 22 ? 1 : height == 13 ? 0.63 : 0.42
        };
        // A height of 22 gets four bars and any other height gets three. In the Off card,
        // microphone A shows four opaque orange bars and three blue bars at 0.63.
        for (var i = 0; i < (height == 22 ? 4 : 3); i++)
        {
            row.Children.Add(new System.Windows.Controls.Border
            {
                Width = 4,
                Height = height,
                CornerRadius = new(2),
                Background = brush,
                Margin = new(1.5, 0, 1.5, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
        }
        signal.Children.Add(row);
    }

    /// <summary>
    /// One card's mode, its texts and its four bar heights, in the order described at Choices.
    /// </summary>
    private sealed record Choice(
        MixerCrosstalkMode Mode,
        string Title,
        string Description,
        int AOrange,
        int ABlue,
        int BOrange,
        int BBlue);
}
