/*
 * Builds a context menu listing the extra caption windows, using four delegates supplied by its
 * owner: boards returns the current window list, open acts on a chosen window, settings opens the
 * window settings, and current gates everything. When current returns false, the menu empties
 * itself, will not open and runs no action. OpenAt rebuilds the items through Refresh, measures
 * them, and then picks the side of the anchor with enough room. Clicks go through Execute, which
 * closes the menu and then runs the action. Each row is a three-column grid built by Row, and its
 * second line comes from Summary.
 */
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.UI.Shared;
using Brushes = System.Windows.Media.Brushes;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace ZalreLia.UI.MultiWindow;

/// <summary>Compact menu listing the additional windows as presets.</summary>
public partial class MultiWindowPresetMenu : ContextMenu
{
    private readonly Func<IReadOnlyList<MultiWindowBoard>> boards;
    private readonly Action<MultiWindowBoard> open;
    private readonly Action settings;
    private readonly Func<bool> current;

    internal MultiWindowPresetMenu(
        Func<IReadOnlyList<MultiWindowBoard>> boards,
        Action<MultiWindowBoard> open,
        Action settings,
        Func<bool> current)
    {
        InitializeComponent();
        this.boards = boards;
        this.open = open;
        this.settings = settings;
        this.current = current;
        // Closes the menu again when it opens while current is false, so it cannot stay open by
        // any route, including one that skips OpenAt.
        Opened += (_, _) =>
        {
            if (!current())
                IsOpen = false;
        };
    }

    internal void Refresh()
    {
        // Items are rebuilt from scratch on every call, so no row from an earlier list remains.
        // When current is false, the menu is left empty.
        Items.Clear();

        if (!current())
            return;

        // Index 0 and deleted settings are excluded. OrderByDescending is stable, so visible
        // windows come first and each group keeps the order from boards(). For example, indices 1,
        // 2, 3 with only 2 visible give 2, 1, 3.
        foreach (var board in boards().Where(board => board.Index > 0 && !board.Settings.IsDeleted)
                     .OrderByDescending(board => board.Visible))
        {
            var label = new StackPanel();
            label.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = board.Name,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            label.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = Summary(board),
                Foreground = Brushes.DimGray,
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            var stateAndAction = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Only visible windows get the green opened marker. Their action reads PresetActivate
            // instead of PresetOpen.
            if (board.Visible)
                stateAndAction.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = "● " + MultiWindowText.PresetOpened,
                    Foreground = Brushes.ForestGreen,
                    FontSize = 11,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                });
            stateAndAction.Children.Add(new System.Windows.Controls.TextBlock
            {
                Name = "PresetAction",
                Text = board.Visible ? MultiWindowText.PresetActivate : MultiWindowText.PresetOpen,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            });
            // The name is unique per window, for example OpenPreset3, and Tag repeats the index.
            var item = new MenuItem
            {
                Name = "OpenPreset" + board.Index,
                Header = Row(PackIconKind.WindowRestore, label, stateAndAction),
                Tag = board.Index,
                ToolTip = board.Name
            };
            // The header is a composite grid with no single text, so the automation name combines
            // the window name and its action.
            System.Windows.Automation.AutomationProperties.SetName(item, board.Name + " · " +
                (board.Visible ? MultiWindowText.PresetActivate : MultiWindowText.PresetOpen));
            // The lambda captures the board record from this refresh, so open receives that
            // snapshot even if boards() has changed since.
            item.Click += (_, _) => Execute(() => open(board));
            Items.Add(item);
        }

        // Only preset rows exist at this point, so a count of 0 means no eligible window and a
        // disabled placeholder is shown.
        if (Items.Count == 0)
            Items.Add(new MenuItem
            {
                Name = "NoWindowPresets",
                Header = new System.Windows.Controls.TextBlock
                {
                    Text = MultiWindowText.PresetEmpty,
                    TextWrapping = TextWrapping.Wrap
                },
                IsEnabled = false
            });

        // The separator and the settings entry are always added after the presets, so settings
        // stay reachable with zero presets.
        Items.Add(new Separator());
        var configure = new MenuItem
        {
            Name = "OpenMultiWindowSettings",
            Header = Row(PackIconKind.Settings, new System.Windows.Controls.TextBlock
            {
                Text = MultiWindowText.PresetSettings,
                Foreground = Brushes.DimGray,
                VerticalAlignment = VerticalAlignment.Center
            }, new System.Windows.Controls.TextBlock
            {
                Text = "›",
                FontSize = 22,
                Foreground = Brushes.DimGray
            }),
            ToolTip = MultiWindowText.Description
        };
        System.Windows.Automation.AutomationProperties.SetName(configure, MultiWindowText.PresetSettings);
        configure.Click += (_, _) => Execute(settings);
        Items.Add(configure);
    }

    /// <summary>Opens below the button unless the small main window has more room above it.</summary>
    internal void OpenAt(System.Windows.FrameworkElement anchor)
    {
        // Refresh runs first so the measurement below reflects the current rows. Its current check
        // returns early with an empty menu.
        Refresh();
        if (!current())
            return;
        PlacementTarget = anchor;
        // These are screen points for the anchor's top-left and bottom-left corners. The top-left
        // point also picks the monitor.
        var above = anchor.PointToScreen(new Point());
        var below = anchor.PointToScreen(new Point(0, anchor.ActualHeight));
        var area = System.Windows.Forms.Screen.FromPoint(
            new System.Drawing.Point((int)above.X, (int)above.Y)).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(anchor);
        // Space is converted from screen pixels to DIPs and reduced by an 8-DIP margin, with a
        // floor of 0. For example, a bottom of 1040, below.Y of 740 and DpiScaleY of 1.5 give 300
        // / 1.5 - 8 = 192.
        var spaceBelow = Math.Max(0, (area.Bottom - below.Y) / dpi.DpiScaleY - 8);
        var spaceAbove = Math.Max(0, (above.Y - area.Top) / dpi.DpiScaleY - 8);
        // Resets a cap left by an earlier call so that DesiredSize measures against the full 240.
        MaxHeight = 240;
        Measure(new Size(Width, double.PositiveInfinity));
        // The menu opens below when its content fits there or when below has at least as much room
        // as above. For example, a desired 240 with 192 below and 500 above opens above.
        var openBelow = DesiredSize.Height <= spaceBelow || spaceBelow >= spaceAbove;
        // Caps the height at the chosen side's space. The floor of 1 keeps MaxHeight positive when
        // both sides report 0.
        MaxHeight = Math.Max(1, Math.Min(240, openBelow ? spaceBelow : spaceAbove));
        Placement = System.Windows.Controls.Primitives.PlacementMode.Custom;
        // The popup's right edge lines up with the anchor's right edge, with a 4-pixel gap below
        // or above. The callback reads the openBelow value computed in this call.
        CustomPopupPlacementCallback = (popup, target, _) =>
            [new System.Windows.Controls.Primitives.CustomPopupPlacement(
                new Point(target.Width - popup.Width, openBelow ? target.Height + 4 : -popup.Height - 4),
                System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal)];
        IsOpen = true;
    }

    private void Execute(Action action)
    {
        // The menu closes before the action runs, so a window or message opened by the action is
        // not behind it.
        IsOpen = false;
        // current is checked again because it may have changed while the menu was open.
        if (!current())
            return;
        try
        {
            action();
        }
        catch (InvalidOperationException ex)
        {
            PopupHelper.ShowMessage(ex.Message);
        }
    }

    private static System.Windows.Controls.Grid Row(
        PackIconKind icon, System.Windows.UIElement description, System.Windows.UIElement action)
    {
        // The columns are a fixed 26 for the icon, star-sized for the description, and auto-sized
        // for the action, so the action text stays fully visible and the description takes what
        // remains.
        var row = new System.Windows.Controls.Grid { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch };
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = new GridLength(26)
        });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(new PackIcon { Kind = icon, Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center });
        System.Windows.Controls.Grid.SetColumn(description, 1);
        // This replaces any margin the description already had.
        if (description is System.Windows.FrameworkElement element)
            element.Margin = new Thickness(4, 0, 8, 0);
        row.Children.Add(description);
        System.Windows.Controls.Grid.SetColumn(action, 2);
        row.Children.Add(action);
        return row;
    }

    /// <summary>
    /// A null IsTranslationEnable gives Inherit, and false gives Original. When it is true, the
    /// language and only-translation flag come from the window's own values, each falling back to
    /// RecordingSetting. For example, TranslationLang null and IsOnlyTranslate true give the global
    /// language name, then " · ", then ShowTranslationOnly.
    /// </summary>
    private static string Summary(MultiWindowBoard board)
    {
        var setting = board.Settings;
        if (setting.IsTranslationEnable is not { } enabled)
            return MultiWindowText.Inherit;
        if (!enabled)
            return MultiWindowText.Original;
        var language = ((LangEnumes)(setting.TranslationLang ?? AppContext.Settings.RecordingSetting.TranslationLang))
            .GetLangName<LangEnumes>();
        var translationOnly = setting.IsOnlyTranslate ?? AppContext.Settings.RecordingSetting.IsOnlyTranslate;
        return language + " · " + (translationOnly ? Properties.Resources.ShowTranslationOnly
            : MultiWindowText.ShowOriginal);
    }
}
