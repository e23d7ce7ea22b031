/*
 * Shows an item's name as a button that swaps to a text box with accept and cancel buttons for
 * renaming, reading and writing the name only through the supplied delegates. Enter or accept
 * saves and Escape or cancel discards. Losing focus, clicking elsewhere in the window or the
 * window deactivating also save, while unloading discards. The editing flag makes BeginEdit and
 * FinishEdit no-ops when repeated.
 */
using System.Windows;
using System.Windows.Input;

namespace ZalreLia.UI.Shared.Controls;

internal partial class InlineRenameTitle : System.Windows.Controls.UserControl
{
    private readonly Func<string> readName;
    private readonly Action<string> rename;
    private Window? owner;
    private bool editing;

    /// <summary>
    /// Element names are prefix plus a fixed suffix, and inputLabel becomes the text box's
    /// automation name.
    /// </summary>
    internal InlineRenameTitle(string prefix, string inputLabel, Func<string> readName, Action<string> rename)
    {
        this.readName = readName;
        this.rename = rename;
        InitializeComponent();
        TitleButton.Name = prefix + "RenameTitle";
        TitleInput.Name = prefix + "Name";
        AcceptButton.Name = prefix + "RenameSave";
        CancelButton.Name = prefix + "RenameCancel";
        System.Windows.Automation.AutomationProperties.SetName(TitleInput, inputLabel);
        RefreshTitle();
    }

    internal void RefreshTitle()
    {
        // While editing, the label is left alone so an outside refresh does not overwrite the
        // title mid-edit.
        if (editing)
            return;
        TitleLabel.Text = readName();
        System.Windows.Automation.AutomationProperties.SetName(TitleButton,
            $"{TitleLabel.Text} · {Properties.Resources.Edit}");
    }

    internal void BeginEdit()
    {
        if (editing)
            return;
        TitleInput.Text = readName();
        TitleButton.Visibility = Visibility.Collapsed;
        Editor.Visibility = Visibility.Visible;
        editing = true;
        TitleInput.Focus();
        TitleInput.SelectAll();
    }

    internal void FinishEdit(bool save, bool restoreFocus = false)
    {
        if (!editing)
            return;
        // Cleared before the editor collapses, so the focus-loss handler that this triggers finds
        // no open edit and returns.
        editing = false;
        var name = TitleInput.Text.Trim();
        // Blank or unchanged names never reach rename.
        if (save && name.Length > 0 && name != readName())
            rename(name);
        RefreshTitle();
        TitleInput.Text = TitleLabel.Text;
        Editor.Visibility = Visibility.Collapsed;
        TitleButton.Visibility = Visibility.Visible;
        if (restoreFocus)
            TitleButton.Focus();
    }

    private void Title_Click(object sender, RoutedEventArgs e) => BeginEdit();
    private void Accept_Click(object sender, RoutedEventArgs e) => FinishEdit(true, true);
    private void Cancel_Click(object sender, RoutedEventArgs e) => FinishEdit(false, true);

    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is not (Key.Enter or Key.Escape))
            return;
        e.Handled = true;
        FinishEdit(e.Key == Key.Enter, true);
    }

    private void Editor_FocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!Editor.IsKeyboardFocusWithin)
            FinishEdit(true);
    }

    private void Control_Loaded(object sender, RoutedEventArgs e)
    {
        owner = Window.GetWindow(this);
        if (owner is null)
            return;
        owner.PreviewMouseDown += OutsideMouseDown;
        owner.Deactivated += OwnerDeactivated;
    }

    private void Control_Unloaded(object sender, RoutedEventArgs e)
    {
        FinishEdit(false);
        if (owner is null)
            return;
        owner.PreviewMouseDown -= OutsideMouseDown;
        owner.Deactivated -= OwnerDeactivated;
        owner = null;
    }

    private void OutsideMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only clicks whose source lies outside the editor end the edit, and they save it.
        if (editing && e.OriginalSource is DependencyObject source &&
            source != Editor && !Editor.IsAncestorOf(source))
            FinishEdit(true);
    }

    private void OwnerDeactivated(object? sender, EventArgs e) => FinishEdit(true);
}
