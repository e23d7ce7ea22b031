/*
 * Dialog listing one row per account with its speech colour, plus an automatic or manual mode
 * switch. The caller owns the state: the dialog calls changeColor or changeMode, then reads
 * isAutomatic and calls refreshRows to redraw, and stores no colours itself. The ready flag
 * ignores control events during construction, during Refresh's own updates and after closing.
 * Labels are filled from resources before InitializeComponent runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Wpf.Ui.Controls;
using ZalreLia.Properties;
using ZalreLia.UI.Shared.Controls;

namespace ZalreLia.Controls;

/// <summary>
/// 通し番号1つ分の発言者色指定に必要な情報を保持する行。
/// </summary>
public sealed class AccountColorRow : System.ComponentModel.INotifyPropertyChanged
{
    public string AccountCode { get; }
    public string DisplayName { get; }
    public Color Color { get; private set; }
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    internal AccountColorRow(string accountCode, string name, Color color)
    {
        AccountCode = accountCode;
        DisplayName = name;
        Update(color);
    }
    internal void Update(Color color)
    {
        Color = color;
        // An empty property name signals that every property changed, so all bindings on the row
        // refresh together.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(string.Empty));
    }
}

/// <summary>
/// 発言者色設定ダイアログ。
/// </summary>
public partial class CAccountColorSettings : CPopupWindowBase
{
    private readonly Action<string, Color> changeColor;
    private readonly Action<bool> changeMode;
    private readonly Func<bool> isAutomatic;
    private readonly Action refreshRows;
    private readonly Func<bool> canEdit;
    /// <summary>
    /// False during construction, inside Refresh and after Closed; every handler returns early
    /// while it is false.
    /// </summary>
    private bool ready;
    public ObservableCollection<AccountColorRow> Rows { get; }
    public Dictionary<string, string> Labels { get; } = new();

    internal CAccountColorSettings(CWindowBase owner, IEnumerable<AccountColorRow> rows,
        Func<bool> isAutomatic, Action<string, Color> changeColor,
        Action<bool> changeMode, Action refreshRows, Func<bool> canEdit) : base(owner, false)
    {
        Rows = new ObservableCollection<AccountColorRow>(rows);
        this.changeColor = changeColor;
        this.changeMode = changeMode;
        this.isAutomatic = isAutomatic;
        this.refreshRows = refreshRows;
        this.canEdit = canEdit;
        foreach (var key in new[] { "AccountColorDialogTitle", "AccountColorDescription",
            "AccountColorScopeHint", "AccountColorAccount", "AccountColorSpeechColor",
            "AccountColorManual", "AccountColorEmpty", "AccountColorLocalHint" })
            Labels[key] = Text(key);
        InitializeComponent();
        Title = Labels["AccountColorDialogTitle"];
        // Set only once here, so rows added to Rows later do not hide the empty hint.
        EmptyHint.Visibility = Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        AutomaticOption.IsChecked = isAutomatic();
        ManualOption.IsChecked = !isAutomatic();
        // Owner is only set when loaded, because WPF rejects an Owner that has never been shown.
        if (owner?.IsLoaded == true) Owner = owner;
        // Example: owner Top 100, Left 200, ActualWidth 1000 gives top 140 and left 200 + (1000 -
        // 400) / 2 = 500, centring the 400-wide dialog; with no owner it goes to 80, 80.
        SetWindowSizeAndPositionNoParent(owner is null ? 80 : owner.Top + 40,
            owner is null ? 80 : owner.Left + (owner.ActualWidth - 400) / 2, 400.0, 420.0);
        Closed += (_, _) => ready = false;
        ready = true;
    }

    /// <summary>
    /// A missing resource falls back to the key itself, for example "AccountColorEmpty".
    /// </summary>
    internal static string Text(string key)
        => Properties.Resources.ResourceManager.GetString(key, Properties.Resources.Culture) ?? key;

    private void AccountColorChanged(object sender, RoutedPropertyChangedEventArgs<Color?> e)
    {
        // Ignored unless ready, editable and manual, the sender is a picker bound to a row, and
        // the new colour exists and differs from the row's; that last check skips pickers echoing
        // the colour Refresh just pushed back.
        if (!ready || !canEdit() || isAutomatic() || sender is not AppColorPicker picker ||
            picker.DataContext is not AccountColorRow row || !e.NewValue.HasValue || e.NewValue.Value == row.Color) return;
        changeColor(row.AccountCode, e.NewValue.Value);
        Refresh();
    }

    private void ModeChanged(object sender, RoutedEventArgs e)
    {
        if (!ready || !canEdit()) return;
        // Both radio buttons use this handler and Checked fires only for the newly checked one, so
        // true means automatic mode.
        changeMode(sender == AutomaticOption);
        Refresh();
    }

    private void Refresh()
    {
        // Setting IsChecked below raises Checked and would re-enter ModeChanged, so ready is
        // cleared first; finally restores it even if a delegate throws.
        ready = false;
        try
        {
            AutomaticOption.IsChecked = isAutomatic();
            ManualOption.IsChecked = !isAutomatic();
            refreshRows();
        }
        finally { ready = true; }
    }

    private void CloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
