/*
 * Lets the user choose one recognition or translation language from MixerLanguageCatalog in a
 * modal popup. The view builds the header, the list and the Cancel and Accept buttons; Pick wires
 * them to the window and shows it with outside-click dismissal. Only Accept reports a new value;
 * every other way of closing returns the caller's current value unchanged.
 */
using System.Windows;
using System.Windows.Controls;
using ZalreLia.Audio.Mixer;
using ZalreLia.Controls;

namespace ZalreLia.UI.Dialogs.RecordingSettings;

/// <summary>
/// When Accepted is false, Value is the caller's current value.
/// </summary>
internal readonly record struct MixerLanguageSelection(bool Accepted, int? Value);

internal sealed class MixerLanguagePickerView : Border
{
    internal ListBox Languages { get; }
    internal Button Accept { get; }
    internal Button Cancel { get; }
    internal Button Close { get; }
    /// <summary>
    /// Null while no item is selected.
    /// </summary>
    internal int? SelectedValue => (Languages.SelectedItem as MixerLanguageChoice)?.Value;

    internal MixerLanguagePickerView(bool translation, int? selected)
    {
        MixerDialogPresentation.Surface(this);
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.Children.Add(MixerDialogPresentation.Header(translation ? "翻訳言語を選択" : "認識言語を選択", out var close));
        Close = close;
        var choices = MixerLanguageCatalog.Choices(translation);
        Languages = new()
        {
            Margin = new(16, 10, 16, 12),
            ItemsSource = choices,
            DisplayMemberPath = nameof(MixerLanguageChoice.Name),
            SelectedItem = choices.FirstOrDefault(choice => choice.Value == selected) ?? choices[0],
            Background = MixerConsoleStyle.Surface,
            Foreground = MixerConsoleStyle.Foreground,
            BorderThickness = new(0),
            FontSize = 16
        };
        Languages.SetResourceReference(ItemsControl.ItemContainerStyleProperty, "AppSelectionListBoxItemStyle");
        System.Windows.Automation.AutomationProperties.SetName(Languages, translation ? "翻訳言語" : "認識言語");
        Grid.SetRow(Languages, 1);
        root.Children.Add(Languages);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(16, 0, 16, 16)
        };
        // IsCancel makes Escape press Cancel, and IsDefault on Accept makes Enter press Accept.
        Cancel = new()
        {
            Content = "キャンセル",
            ToolTip = "言語を変更せず閉じます。",
            MinWidth = 100,
            IsCancel = true,
            Margin = new(0, 0, 10, 0)
        };
        MixerConsoleStyle.Button(Cancel);
        Accept = new()
        {
            Content = "選択",
            ToolTip = "選択した言語をこの入力に設定します。",
            MinWidth = 100,
            IsDefault = true
        };
        MixerConsoleStyle.Button(Accept);
        Accept.SetResourceReference(FrameworkElement.StyleProperty, "AccentTextButton");
        // Accept is disabled only while the selection is cleared.
        Languages.SelectionChanged += (_, _) => Accept.IsEnabled = Languages.SelectedItem is not null;
        actions.Children.Add(Cancel);
        actions.Children.Add(Accept);
        Grid.SetRow(actions, 2);
        root.Children.Add(actions);
        Child = root;
    }
}

internal static class MixerLanguagePicker
{
    internal static MixerLanguageSelection Pick(
        Window? owner,
        bool translation,
        int? current)
    {
        var view = new MixerLanguagePickerView(translation, current);
        var dialog = MixerDialogPresentation.Create(
            translation ? "翻訳言語を選択" : "認識言語を選択",
            view,
            480,
            580);
        view.Accept.Click += (_, _) =>
        {
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            if (view.Languages.SelectedItem is not null) dialog.DialogResult = true;
        };
        view.Cancel.Click += (_, _) => dialog.Close();
        view.Close.Click += (_, _) => dialog.Close();
        dialog.Loaded += (_, _) =>
        {
            // Focus and scrolling wait for Loaded so the current language is visible and arrow
            // keys move the selection at once.
            view.Languages.Focus();
            view.Languages.ScrollIntoView(view.Languages.SelectedItem);
        };
        // Cancel, the header close button, Escape, an outside click or deactivation all leave
        // DialogResult unset, which yields (false, current).
        return MixerDialogPresentation.Show(dialog, owner, dismissOnOutsideClick: true) == true
            ? new(true, view.SelectedValue)
            : new(false, current);
    }
}
