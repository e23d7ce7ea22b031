/*
 * Non-modal window for managing the sidebar shortcuts: every pinnable tool of the catalog with a
 * pin toggle, and up/down buttons for the pinned ones in shortcut order. Opened at capacity, it
 * starts with the hint that a shortcut must be removed before another can be added. The rows are
 * rebuilt whenever ToolShortcuts changes.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZalreLia.UI.ToolCenter;

internal sealed class ToolManagerWindow : Window
{
    private readonly ToolShortcuts shortcuts;
    private readonly IReadOnlyList<ToolCard> catalog;
    private readonly StackPanel rows = new() { Margin = new Thickness(12) };
    private readonly TextBlock count = new() { Margin = new Thickness(12, 12, 12, 0) };
    private readonly TextBlock hint = new() { Margin = new Thickness(12, 4, 12, 0), TextWrapping = TextWrapping.Wrap };

    internal ToolManagerWindow(ToolShortcuts shortcuts, IReadOnlyList<ToolCard> catalog, bool atCapacity)
    {
        this.shortcuts = shortcuts;
        this.catalog = catalog;
        Title = ToolCenterText.ManagerTitle;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        MaxHeight = SystemParameters.WorkArea.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        hint.Text = atCapacity ? ToolCenterText.Capacity : ToolCenterText.ManagerHint;
        var close = new Button { Content = ToolCenterText.Close, Margin = new Thickness(12), Padding = new Thickness(12, 4, 12, 4), HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
        close.Click += (_, _) => Close();
        var root = new DockPanel();
        DockPanel.SetDock(count, Dock.Top);
        DockPanel.SetDock(hint, Dock.Top);
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(count);
        root.Children.Add(hint);
        root.Children.Add(close);
        root.Children.Add(new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        shortcuts.Changed += Shortcuts_Changed;
        Closed += (_, _) => shortcuts.Changed -= Shortcuts_Changed;
        Build();
    }

    private void Shortcuts_Changed(object? sender, EventArgs e) => Build();

    /// <summary>
    /// Pinned tools come first in shortcut order, then the others in catalog order.
    /// </summary>
    private void Build()
    {
        rows.Children.Clear();
        count.Text = $"{shortcuts.Ids.Count} / {ToolShortcuts.Capacity}";
        var tools = catalog.Where(tool => !tool.IsMode && ToolShortcuts.IsAvailable(tool.Id))
            .OrderBy(tool => shortcuts.Contains(tool.Id) ? new List<string>(shortcuts.Ids).IndexOf(tool.Id) : ToolShortcuts.Capacity)
            .ToList();
        foreach (var tool in tools)
        {
            int index = new List<string>(shortcuts.Ids).IndexOf(tool.Id);
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var pin = new Button { Content = index >= 0 ? ToolCenterText.Unpin : ToolCenterText.Pin, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(4, 0, 0, 0) };
            // Adding fails only at capacity; the hint then says so.
            pin.Click += (_, _) =>
            {
                if (shortcuts.Contains(tool.Id)) shortcuts.Remove(tool.Id);
                else if (!shortcuts.Add(tool.Id)) hint.Text = ToolCenterText.Capacity;
            };
            var up = new Button { Content = "▲", ToolTip = ToolCenterText.MoveUp, IsEnabled = index > 0, Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(4, 0, 0, 0) };
            up.Click += (_, _) => shortcuts.Move(tool.Id, new List<string>(shortcuts.Ids).IndexOf(tool.Id) - 1);
            var down = new Button { Content = "▼", ToolTip = ToolCenterText.MoveDown, IsEnabled = index >= 0 && index < shortcuts.Ids.Count - 1, Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(4, 0, 0, 0) };
            down.Click += (_, _) => shortcuts.Move(tool.Id, new List<string>(shortcuts.Ids).IndexOf(tool.Id) + 1);
            foreach (var button in new[] { down, up, pin })
            {
                DockPanel.SetDock(button, Dock.Right);
                row.Children.Add(button);
            }
            row.Children.Add(new TextBlock { Text = tool.Title, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            rows.Children.Add(row);
        }
        // Pin and move changes also show on the cards.
        foreach (var tool in catalog) tool.Refresh();
    }
}
