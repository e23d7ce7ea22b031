/*
 * Shows the operating modes and a searchable, category-filtered set of tool cards, all drawn from
 * one catalog, and lets the user open tools or pin them as shortcuts. Every card's state comes
 * from a context snapshot returned by captureContext. RefreshShortcuts takes a new snapshot and
 * pushes it into each card. RefreshContext repeats that work only when the snapshot has changed,
 * and it runs once a second and before each user action. Shortcut changes made elsewhere arrive
 * through ToolShortcuts.Changed, which the control listens to only while it is loaded. Only one
 * manager window is open at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using ZalreLia.Models;

namespace ZalreLia.UI.ToolCenter;

public partial class UserControlToolCenter : UserControl
{
    /// <summary>
    /// Filtered view over the four cards on the Tools tab. MatchesFilter decides which of them are
    /// visible.
    /// </summary>
    private readonly ICollectionView tools;
    private readonly List<ToolCard> catalog;
    private readonly ToolShortcuts shortcuts;
    private readonly Action<string> open;
    private ToolManagerWindow? managerWindow;
    private readonly Func<ToolCenterContext> captureContext;
    /// <summary>
    /// Last captured snapshot. RefreshContext compares it with a new capture using !=.
    /// </summary>
    private ToolCenterContext context;
    private readonly DispatcherTimer contextTimer;

    /// <summary>
    /// Chains to the main constructor with a freshly built ToolShortcuts, an open callback that
    /// does nothing, and the default context.
    /// </summary>
    public UserControlToolCenter()
        : this(new(new(), () => { }, null), _ => { }, null)
    {
    }

    public UserControlToolCenter(ToolShortcuts shortcuts, Action<string> open, Func<ToolCenterContext>? captureContext = null)
    {
        this.shortcuts = shortcuts;
        this.open = open;
        // Without a supplied provider, every refresh sees Standard as both the active and the next
        // mode, with fixed flags.
        this.captureContext = captureContext ?? (() => new(ApplicationStartupMode.Standard, ApplicationStartupMode.Standard, true, false, true, true));
        // Must run before the catalog is built, because FindResource throws when a key cannot be
        // resolved.
        InitializeComponent();
        // The keyword strings are extra search text that MatchesFilter matches alongside the title
        // and description.
        catalog = new()
        {
            new("reception", "conversation", ToolCenterText.Reception, ToolCenterText.ReceptionDescription, ToolCenterText.ReceptionFeatures, "受付 接待 reception", (DataTemplate)FindResource("ReceptionArtwork"), shortcuts, (DataTemplate)FindResource("ReceptionToolIcon")),
            new("service-response", "conversation", ServiceResponseText.Title, ServiceResponseText.Description, ServiceResponseText.Features, "YYAPIs gRPC WebSocket latency response 网络 響應 応答", (DataTemplate)FindResource("ServiceResponseArtwork"), shortcuts, (DataTemplate)FindResource("ServiceResponseToolIcon")),
            new("speech-separation", "conversation", Properties.Resources.SpeechSeparator, ZalreLia.UI.Shared.SpeechSeparationText.Get("Description"), ZalreLia.UI.Shared.SpeechSeparationText.Get("Features"), "発言 区切り 停顿 断句 silence segmentation pause", (DataTemplate)FindResource("SpeechSeparationArtwork"), shortcuts, (DataTemplate)FindResource("SpeechSeparationToolIcon")),
            new("editor", "editing", ToolCenterText.Editor, ToolCenterText.EditorDescription, ToolCenterText.EditorFeatures, "字幕 編集 编辑 編輯 caption subtitle editor", (DataTemplate)FindResource("EditorArtwork"), shortcuts, (DataTemplate)FindResource("EditorToolIcon")),
            new("graphic-recording", "editing", ToolCenterText.GraphicRecording, ToolCenterText.GraphicRecordingDescription, ToolCenterText.GraphicRecordingFeatures, "AI グラレコ グラフィックレコーディング graphic recording image illustration 图解 圖解", (DataTemplate)FindResource("GraphicRecordingArtwork"), shortcuts, (DataTemplate)FindResource("GraphicRecordingToolIcon")),
            new("mixer", "audio", ToolCenterText.Mixer, ToolCenterText.MixerDescription, ToolCenterText.MixerFeatures, "mixer ミキサー マイク microphone", (DataTemplate)FindResource("MixerArtwork"), shortcuts, (DataTemplate)FindResource("MixerToolIcon"))
        };
        catalog.Add(new("multi-window", "editing", UI.MultiWindow.MultiWindowText.Title, UI.MultiWindow.MultiWindowText.Description, UI.MultiWindow.MultiWindowText.Features, "multi-window マルチウィンドウ 字幕 表示 複製 分割", (DataTemplate)FindResource("MultiWindowArtwork"), shortcuts, (DataTemplate)FindResource("MultiWindowToolIcon")));
        // Inserted at index 0 because ModeCards takes catalog[0] as its first card.
        catalog.Insert(0, new("standard", "mode", UI.Shared.ApplicationModeText.Standard, ToolCenterText.StandardDescription, ToolCenterText.StandardFeatures, string.Empty, (DataTemplate)FindResource("StandardArtwork"), shortcuts, (DataTemplate)FindResource("StandardToolIcon")));
        // After this removal, speech-separation is never refreshed, never listed and cannot be
        // found by ShowDetails.
        catalog.RemoveAll(tool => tool.Id == "speech-separation");
        // The Modes tab shows standard, reception and mixer, in that order.
        ModeCards.ItemsSource = new[] { catalog[0], catalog.Find(t => t.Id == "reception")!, catalog.Find(t => t.Id == "mixer")! };
        // The Tools tab shows only these four cards, so the category filter never sees the mode
        // cards.
        tools = new ListCollectionView(new[] { catalog.Find(t => t.Id == "editor")!, catalog.Find(t => t.Id == "graphic-recording")!, catalog.Find(t => t.Id == "service-response")!, catalog.Find(t => t.Id == "multi-window")! });
        tools.Filter = MatchesFilter;
        ToolCards.ItemsSource = tools;
        // Polls the context once a second while the control is loaded, at background priority, so
        // polling yields to input and rendering.
        contextTimer = new(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromSeconds(1) };
        contextTimer.Tick += (_, _) => RefreshContext();
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the shared shortcuts store
        // from holding an unloaded control. The refresh here catches any changes made while the
        // control was detached.
        Loaded += (_, _) =>
        {
            shortcuts.Changed += Shortcuts_Changed;
            this.RefreshShortcuts();
            contextTimer.Start();
        };
        Unloaded += (_, _) =>
        {
            shortcuts.Changed -= Shortcuts_Changed;
            contextTimer.Stop();
        };
        // Fills the texts and card state before the first Loaded event.
        RefreshShortcuts();
    }

    private void Shortcuts_Changed(object? sender, EventArgs e) => this.RefreshShortcuts();

    /// <summary>
    /// Updates every catalog card, including cards not currently shown. This keeps the state read
    /// by ShowDetails and the manager in step with the visible cards.
    /// </summary>
    private void RefreshShortcuts()
    {
        context = captureContext();
        foreach (var tool in catalog)
            tool.Refresh(context);
        // Renders, for example, "3 / 8" when three shortcuts are pinned.
        ShortcutCount.Text = $"{shortcuts.Ids.Count} / {8}";
        CurrentModeText.Text = string.Format(ToolCenterText.CurrentMode, UI.Shared.ApplicationModeText.Name(context.ActiveMode));
        NextModeText.Text = context.NextMode == context.ActiveMode
            ? string.Empty
            : string.Format(ToolCenterText.NextMode, UI.Shared.ApplicationModeText.Name(context.NextMode));
    }

    public void ShowModeSelection() => CenterTabs.SelectedIndex = 0;

    public void RefreshContext()
    {
        // Taking a snapshot is cheap, so every caller can invoke this freely. The full refresh
        // runs only when the snapshot differs.
        if (context != captureContext())
            this.RefreshShortcuts();
    }

    private void CenterTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire during InitializeComponent, because CenterTabs sets
        // SelectedIndex before the scroll viewers below it exist.
        if (PageScroll is null || ModeScroll is null) return;
        ModeScroll.Visibility = CenterTabs.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
        PageScroll.Visibility = CenterTabs.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        // The shortcut count and the Manage button appear only on the Tools tab.
        ShortcutHeader.Visibility = PageScroll.Visibility;
    }

    private bool MatchesFilter(object value)
    {
        if (value is not ToolCard tool) return false;
        // When nothing is selected or an item has no Tag, the filter falls back to "all".
        string category = ((CategoryFilter.SelectedItem as ListBoxItem)?.Tag as string) ?? "all";
        string query = SearchBox.Text?.Trim() ?? string.Empty;
        // Both conditions must hold. For example, the query "grpc" under "conversation" keeps
        // service-response through its keywords, because the comparison ignores case.
        return (category == "all" || category == tool.Category)
            && (query.Length == 0 || (tool.Title + " " + tool.Description + " " + tool.Keywords).Contains(query, StringComparison.CurrentCultureIgnoreCase));
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => RefreshFilter();
    private void CategoryFilter_SelectionChanged(object sender, SelectionChangedEventArgs e) => RefreshFilter();

    private void RefreshFilter()
    {
        // CategoryFilter's initial SelectedIndex raises SelectionChanged during
        // InitializeComponent, before tools is assigned.
        if (tools is null) return;
        tools.Refresh();
        EmptyState.Visibility = tools.IsEmpty ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ToolCards_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (!e.WidthChanged || e.NewSize.Width <= 0) return;
        // With a width of 600 the layout gets 2 columns, so each card is floor(300) - 16 = 284,
        // and the 16 matches the card's 8-pixel margin on each side. Max(1, …) keeps a 10-pixel
        // width from producing -6. Both card lists share this resource, so the last one resized
        // sets the width.
        int columns = e.NewSize.Width >= 720 ? 3 : e.NewSize.Width >= 480 ? 2 : 1;
        Resources["ToolCardWidth"] = Math.Max(1, Math.Floor(e.NewSize.Width / columns) - 16);
    }

    private void ToolAction_Click(object sender, RoutedEventArgs e)
    {
        this.RefreshContext();
        // CanOpen is checked again after the refresh, because the button's bound state may predate
        // a context change.
        if ((sender as FrameworkElement)?.DataContext is ToolCard tool && tool.CanOpen)
            open(tool.Id);
    }

    private void ToolPin_CheckedChanged(object sender, RoutedEventArgs e)
    {
        // IsChecked is bound OneWay to IsPinned, so a refresh that moves the toggle also raises
        // Checked or Unchecked. Comparing the toggle with IsPinned skips those events and acts
        // only on real clicks.
        if (sender is ToggleButton toggle
            && toggle.DataContext is ToolCard tool
            && toggle.IsChecked.GetValueOrDefault() != tool.IsPinned)
            this.ToggleToolPin(tool);
        e.Handled = true;
    }

    private void ToolInfoButton_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Closes the popup when its anchor button is hidden, so it does not stay open with nothing
        // to point at.
        if (e.NewValue is bool visible && !visible && sender is Button { Tag: Popup popup })
            popup.IsOpen = false;
    }

    private void ToolInfo_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: Popup popup })
        {
            this.RefreshContext();
            // Toggles the popup only if the usage hint is still visible after the refresh.
            if ((sender as FrameworkElement)?.DataContext is ToolCard tool && tool.UsageHintVisibility == Visibility.Visible)
                popup.IsOpen = !popup.IsOpen;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Moves focus into the focusable popup border so that its PreviewKeyDown receives Escape and
    /// Tab.
    /// </summary>
    private void ToolInfoPopup_Opened(object sender, EventArgs e) => (sender as Popup)?.Child?.Focus();

    private void ToolInfoPopup_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not Popup popup) return;
        // Tab closes the popup and returns focus to the info button. It then moves focus on, or
        // back when Shift is held, as if the popup had not been there.
        if (e.Key != Key.Escape && e.Key != Key.Tab) return;
        popup.IsOpen = false;
        var target = popup.PlacementTarget;
        target?.Focus();
        if (e.Key == Key.Tab)
            target?.MoveFocus(new(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? FocusNavigationDirection.Previous : FocusNavigationDirection.Next));
        e.Handled = true;
    }

    private void ToggleToolPin(ToolCard tool)
    {
        // Mode cards can never be pinned.
        if (tool.IsMode) return;
        if (tool.IsPinned) shortcuts.Remove(tool.Id);
        else if (!shortcuts.Add(tool.Id)) ShowManager(true);
        // Re-syncs the cards even when the store changed nothing, so a toggle the user clicked
        // falls back to match IsPinned.
        this.RefreshShortcuts();
    }

    public void ShowDetails(string id)
    {
        this.RefreshContext();
        // Unknown ids, speech-separation included, are ignored without any message.
        if (catalog.Find(t => t.Id == id) is not { } tool) return;
        // Shows a modal dialog owned by the host window. Its callback can open the manager in
        // at-capacity mode.
        new ToolDetailsWindow(tool, shortcuts, open, () => ShowManager(true)) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void ToolMenu_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ToolCard tool } button) return;
        this.RefreshContext();
        var menu = CreateCardMenu(tool);
        menu.PlacementTarget = button;
        menu.IsOpen = true;
        e.Handled = true;
    }

    private ContextMenu CreateCardMenu(ToolCard tool)
    {
        var menu = new ContextMenu();
        void Item(string title, Action action, bool enabled = true)
        {
            var item = new MenuItem { Header = title, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Item(ToolCenterText.Details, () => ShowDetails(tool.Id));
        if (!tool.IsMode)
        {
            // This index only decides whether the move items are enabled when the menu is built.
            // The actions look up the position again when clicked, because the order may change
            // while the menu is open.
            int index = new List<string>(shortcuts.Ids).IndexOf(tool.Id);
            if (index >= 0)
            {
                menu.Items.Add(new Separator());
                Item(ToolCenterText.MoveUp, () => shortcuts.Move(tool.Id, new List<string>(shortcuts.Ids).IndexOf(tool.Id) - 1), index > 0);
                Item(ToolCenterText.MoveDown, () => shortcuts.Move(tool.Id, new List<string>(shortcuts.Ids).IndexOf(tool.Id) + 1), index < shortcuts.Ids.Count - 1);
            }
        }
        return menu;
    }

    internal static ContextMenu CreateShortcutMenu(ToolShortcuts shortcuts, string id, Action open, Action details)
    {
        var menu = new ContextMenu();
        // An unavailable id gets an empty menu.
        if (!ToolShortcuts.IsAvailable(id)) return menu;
        void Item(string title, Action action, bool enabled = true)
        {
            var item = new MenuItem { Header = title, IsEnabled = enabled };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Item(ToolCenterText.Open, open);
        Item(ToolCenterText.Details, details);
        // Unlike the card menu, the index is captured once, so the moves use the position from
        // when the menu was built. An id that is not pinned gives -1, which disables both moves.
        int index = new List<string>(shortcuts.Ids).IndexOf(id);
        Item(ToolCenterText.MoveUp, () => shortcuts.Move(id, index - 1), index > 0);
        Item(ToolCenterText.MoveDown, () => shortcuts.Move(id, index + 1), index >= 0 && index < shortcuts.Ids.Count - 1);
        menu.Items.Add(new Separator());
        Item(ToolCenterText.Unpin, () => shortcuts.Remove(id));
        return menu;
    }

    private void Manage_Click(object sender, RoutedEventArgs e) => ShowManager(false);

    /// <summary>
    /// atCapacity matters only when a new window is created. A window that is already open is
    /// restored if minimized and then activated.
    /// </summary>
    private void ShowManager(bool atCapacity)
    {
        if (managerWindow is not null)
        {
            if (managerWindow.WindowState == WindowState.Minimized)
                managerWindow.WindowState = WindowState.Normal;
            managerWindow.Activate();
            return;
        }

        var window = new ToolManagerWindow(shortcuts, catalog, atCapacity) { Owner = Window.GetWindow(this) };
        managerWindow = window;
        window.Closed += (_, _) =>
        {
            // Clears the field only if it still points to this window, so a later window is not
            // forgotten.
            if (ReferenceEquals(managerWindow, window))
                managerWindow = null;
        };
        // Shown non-modally, so the tool center stays usable while the manager is open.
        window.Show();
    }
}
