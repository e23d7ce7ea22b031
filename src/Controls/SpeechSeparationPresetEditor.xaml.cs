/*
 * Shows one slider row for the shared segment length and one expandable row per language override,
 * and writes every committed change through SpeechSeparationSettingsService. Each edit clones
 * profile, changes the clone and saves it; profile itself is only replaced by RefreshProfile,
 * which rebuilds it from setting on construction, on observer notifications and after a failed
 * save. Rows are keyed by language id and rebuilt only when the set of ids changes, so expansion
 * state survives value-only updates. Writes are refused once the app's user or recording setting
 * has been swapped out.
 */
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalreLia.Models;
using ZalreLia.Services.Settings;
using ZalreLia.UI.Shared;
using ZalreLia.UI.Shared.Controls;
using ZalreLia.Extensions;
using ZalreLia.Enumes;

namespace ZalreLia.Controls;

public partial class SpeechSeparationPresetEditor : UserControl
{
    private readonly RecordingSetting setting;
    /// <summary>
    /// Captured when the editor is created, so IsCurrent can tell whether the signed-in user has
    /// changed since.
    /// </summary>
    private readonly object ownerUser = AppContext.User;
    private readonly RecordingSettingChangeObserver observer;
    private readonly Dictionary<int, PresetRow> languageRows = new();
    private readonly PresetRow common;
    private SpeechSeparationSettings profile;
    /// <summary>
    /// Only the latest removal is remembered; a second removal replaces the first before it can be
    /// undone.
    /// </summary>
    private (int Id, int Milliseconds)? removed;

    internal SpeechSeparationPresetEditor(RecordingSetting setting)
    {
        this.setting = setting;
        InitializeComponent();
        EmptyText.Text = SpeechSeparationText.Get("Empty");
        ConfirmAdd.Content = SpeechSeparationText.Get("AddConfirm");
        UndoButton.Content = SpeechSeparationText.Get("Undo");
        ErrorText.Text = SpeechSeparationText.Get("SaveFailed");
        // The common row must exist before RefreshProfile runs, because RefreshProfile writes
        // common.Editor.Value; passing null as the language gives it no remove button.
        common = CreateRow(SpeechSeparationText.Common, null);
        common.Container.ToolTip = SpeechSeparationText.Get("FallbackHint");
        common.Container.Background = new SolidColorBrush(Color.FromRgb(234, 246, 241));
        CommonRow.Content = common.Container;
        observer = new(Dispatcher, _ => RefreshProfile(), "SpeechSeparation", "Separation");
        observer.Observe(setting);
        // Fills the rows once at start; later refreshes come from the observer callback.
        RefreshProfile();
    }

    /// <summary>
    /// True only while both the same user object and the same RecordingSetting instance are still
    /// the app's current ones; Save relies on this to keep a stale editor from writing.
    /// </summary>
    internal bool IsCurrent =>
        ReferenceEquals(ownerUser, AppContext.User) &&
        ReferenceEquals(setting, AppContext.Settings?.RecordingSetting);

    private void RefreshProfile()
    {
        profile = SpeechSeparationSettings.From(setting);
        common.Editor.Value = profile.CommonMilliseconds;
        var ids = profile.LanguageMilliseconds.Keys.Order().ToArray();
        // Rows are inserted in sorted id order, so an unchanged id set compares equal and the
        // existing rows are kept. Example: rows {3}, profile {3, 7} gives a rebuild where row 3
        // keeps its expanded state and row 7 starts collapsed.
        if (!ids.SequenceEqual(languageRows.Keys))
        {
            var expanded = languageRows.Where(pair => pair.Value.Container.IsExpanded).Select(pair => pair.Key).ToHashSet();
            languageRows.Clear();
            Rows.Children.Clear();
            foreach (var id in ids)
            {
                var row = CreateRow(EnumEx.GetLangName(id), id);
                languageRows.Add(id, row);
                Rows.Children.Add(row.Container);
                row.Container.IsExpanded = expanded.Contains(id);
            }
        }
        foreach (var pair in languageRows)
            pair.Value.Editor.Value = SpeechSeparationSettings.Clamp(profile.LanguageMilliseconds[pair.Key]);
        EmptyText.Visibility = ids.Length == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // Offers only languages that have no row yet; the records compare by Id and Name, so
        // ItemsSource is replaced only when this list really changes, which keeps the picker's
        // selection across refreshes that change nothing here.
        var options = Enum.GetValues<LangEnumes>().Where(language =>
            !languageRows.ContainsKey((int)language))
            .Select(language => new LanguageOption((int)language, language.GetLangName())).ToArray();
        if (LanguagePicker.ItemsSource is null ||
            !options.SequenceEqual(LanguagePicker.Items.Cast<LanguageOption>()))
            LanguagePicker.ItemsSource = options;
        // Disabled once every language already has an override.
        AddLanguageButton.IsEnabled = options.Length != 0;
    }

    private PresetRow CreateRow(string name, int? language)
    {
        var editor = new SpeechSeparationSlider();
        var status = new TextBlock { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var statusBadge = new Border
        {
            Child = status,
            CornerRadius = new System.Windows.CornerRadius(5),
            Margin = new System.Windows.Thickness(8, 0, 0, 0)
        };
        var customBackground = new SolidColorBrush(Color.FromRgb(220, 239, 231));
        customBackground.Freeze();
        var header = new DockPanel();
        DockPanel.SetDock(statusBadge, System.Windows.Controls.Dock.Right);
        header.Children.Add(statusBadge);
        header.Children.Add(new TextBlock
        {
            Text = name,
            FontWeight = System.Windows.FontWeights.SemiBold,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
        });
        var body = new StackPanel();
        body.Children.Add(editor);
        if (language.HasValue)
        {
            var id = language.Value;
            var remove = new Button
            {
                Content = SpeechSeparationText.Get("Remove"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new System.Windows.Thickness(0, 4, 0, 0)
            };
            remove.SetResourceReference(StyleProperty, "LinkTextButton");
            remove.Click += (_, _) => RemoveLanguage(id);
            body.Children.Add(remove);
        }
        var expander = new Expander { Header = header, Content = body, Style = (System.Windows.Style)FindResource("PresetRow") };
        AutomationProperties.SetName(expander, name);
        // Runs on every slider move, not only on commit; values other than 100, 300 and 800 get
        // the shaded, padded badge, and those three get none.
        void QualityChanged()
        {
            var value = (int)editor.Value;
            status.Text = SpeechSeparationSlider.Describe(value);
            var custom = value is not (100 or 300 or 800);
            statusBadge.Background = custom ? customBackground : null;
            statusBadge.Padding = custom ? new System.Windows.Thickness(6, 2, 6, 2) : new System.Windows.Thickness(0);
        }
        QualityChanged();
        editor.ValueChanged += (_, _) => QualityChanged();
        // Only a committed value is saved; moving the slider just updates the badge.
        editor.ValueCommitted += (_, _) => SaveValue(language, (int)editor.Value);
        return new PresetRow(expander, editor);
    }

    private void SaveValue(int? language, int value)
    {
        // Working on a clone leaves profile unchanged if the save fails.
        var updated = profile.Clone();
        if (language is int id)
        {
            // Nothing is saved when the language is no longer in the profile or the value did not
            // change, e.g. committing 300 on a row that already holds 300.
            if (!updated.LanguageMilliseconds.TryGetValue(id, out var oldValue) ||
                oldValue == value)
                return;
            updated.LanguageMilliseconds[id] = value;
        }
        else if (updated.CommonMilliseconds == value)
        {
            return;
        }
        else updated.CommonMilliseconds = value;
        // After a failed save the refresh puts the slider back to the stored value.
        if (!Save(updated)) RefreshProfile();
    }

    private bool Save(SpeechSeparationSettings updated)
    {
        // The && skips the service call entirely when the editor is no longer current, which
        // counts as a failure and shows the error text.
        var saved = IsCurrent && SpeechSeparationSettingsService.Save(setting, updated);
        ErrorText.Visibility = saved
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
        return saved;
    }

    private void ShowAddClick(object sender, System.Windows.RoutedEventArgs e)
    {
        AddArea.Visibility = AddArea.Visibility == System.Windows.Visibility.Visible
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
        if (AddArea.Visibility == System.Windows.Visibility.Visible)
            LanguagePicker.Focus();
    }

    private void LanguageSelectionChanged(object sender, SelectionChangedEventArgs e) =>
        ConfirmAdd.IsEnabled = LanguagePicker.SelectedItems.Count > 0;

    private void AddClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var selected = LanguagePicker.SelectedItems.Cast<LanguageOption>().ToArray();
        if (selected.Length == 0) return;
        var updated = profile.Clone();
        foreach (var option in selected)
            updated.LanguageMilliseconds.TryAdd(option.Id, updated.CommonMilliseconds);
        // On failure the add area stays open with its selection so the user can retry.
        if (!Save(updated)) return;
        AddArea.Visibility = System.Windows.Visibility.Collapsed;
        // The new row is only found if the rows were already rebuilt after the save; otherwise
        // nothing is expanded.
        if (languageRows.TryGetValue(selected[0].Id, out var row))
        {
            row.Container.IsExpanded = true;
            row.Container.BringIntoView();
        }
    }

    private void RemoveLanguage(int id)
    {
        var updated = profile.Clone();
        // The undo state is set only after the removal has actually been saved.
        if (!updated.LanguageMilliseconds.Remove(id, out var value) || !Save(updated)) return;
        removed = (id, value);
        UndoButton.Visibility = System.Windows.Visibility.Visible;
    }

    private void UndoClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (removed is not var (id, value)) return;
        var updated = profile.Clone();
        // If the language exists again by now, nothing is saved and the remembered removal stays.
        if (!updated.LanguageMilliseconds.TryAdd(id, value) || !Save(updated)) return;
        removed = null;
        UndoButton.Visibility = System.Windows.Visibility.Collapsed;
    }

    internal event EventHandler CloseRequested;

    /// <summary>
    /// Hands null to the observer in place of the setting; the window calls this when it closes.
    /// </summary>
    internal void Detach() => observer.Observe(null);

    private void CloseClick(object sender, System.Windows.RoutedEventArgs e) =>
        CloseRequested?.Invoke(this, EventArgs.Empty);

    private void EditorKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // The first Escape only closes the add area and returns focus to its button; a second
        // Escape closes the editor.
        if (AddArea.Visibility == System.Windows.Visibility.Visible)
        {
            AddArea.Visibility = System.Windows.Visibility.Collapsed;
            AddLanguageButton.Focus();
        }
        else CloseRequested?.Invoke(this, EventArgs.Empty);
        // Marking the key handled stops the window's own KeyDown handler from closing the window
        // as well.
        e.Handled = true;
    }

    private sealed record LanguageOption(int Id, string Name);
    private sealed record PresetRow(Expander Container, SpeechSeparationSlider Editor);
}
