/*
 * Turns a button into a date picker. The first click builds a popup calendar that is bound two-way
 * to IsCalendarOpen, and the calendar reports a chosen day or range back through SetRange.
 * SetRange puts the dates in order, updates the button text, clears the calendar's pending
 * selection and raises RangeSelected. A flag stops a press on the button from closing the open
 * popup and then reopening it with the same click.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace ZalreLia.Controls;

/// <summary>
/// 履歴の取得日付を選択する日付入力コントロール。
/// </summary>
public class HistoryCalendarDatePicker : CalendarDatePicker
{
    public static readonly DependencyProperty MeetingDatesProperty = DependencyProperty.Register(
        nameof(MeetingDates), typeof(System.Collections.Generic.IReadOnlySet<System.DateTime>), typeof(HistoryCalendarDatePicker),
        new PropertyMetadata(null, static (sender, _) => ((HistoryCalendarDatePicker)sender)._calendar?.RefreshDays()));

    private Popup? _popup;
    private HistoryDateRangeCalendar? _calendar;
    /// <summary>
    /// Set when a popup press lands on this button, and cleared on the next click or when the mouse
    /// leaves.
    /// </summary>
    private bool suppressPopupReopen;

    /// <summary>
    /// 議事録が存在する日付を取得または設定する。
    /// </summary>
    public System.Collections.Generic.IReadOnlySet<System.DateTime>? MeetingDates
    {
        get => (System.Collections.Generic.IReadOnlySet<System.DateTime>?)GetValue(MeetingDatesProperty);
        set => SetValue(MeetingDatesProperty, value);
    }

    /// <summary>
    /// 選択中の開始日を取得する。
    /// </summary>
    public System.DateTime? StartDate { get; private set; }

    /// <summary>
    /// 選択中の終了日を取得する。
    /// </summary>
    public System.DateTime? EndDate { get; private set; }

    /// <summary>
    /// 日付または日付範囲が確定したときに発生する。
    /// </summary>
    public event System.EventHandler? RangeSelected;

    public HistoryCalendarDatePicker()
    {
        // Closing on unload or hide keeps the popup from staying open with no visible button to
        // anchor it.
        Unloaded += (_, _) => { SetCurrentValue(IsCalendarOpenProperty, false); };
        IsVisibleChanged += (_, _) => { if (!IsVisible) SetCurrentValue(IsCalendarOpenProperty, false); };
        Loaded += (_, _) => UpdateLabel();
        MouseLeave += (_, _) => suppressPopupReopen = false;
    }

    internal static string Text(string key) => ZalreLia.Properties.Resources.ResourceManager.GetString(key, ZalreLia.Properties.Resources.Culture) ?? key;
    internal static string FormatDate(System.DateTime? date) => date?.ToString("d", ZalreLia.Properties.Resources.Culture ?? CultureInfo.CurrentCulture) ?? "—";

    internal void SetRange(System.DateTime? start, System.DateTime? end)
    {
        System.DateTime? normalizedStart = start?.Date;
        System.DateTime? normalizedEnd = end?.Date;
        // If either date is null the comparison is false, so nothing is swapped. For example, 5
        // March 14:30 and 2 March become start 2 March and end 5 March.
        if (normalizedStart > normalizedEnd)
        {
            (normalizedStart, normalizedEnd) = (normalizedEnd, normalizedStart);
        }

        StartDate = normalizedStart;
        EndDate = normalizedEnd;
        UpdateLabel();
        _calendar?.ResetSelection();
        RangeSelected?.Invoke(this, System.EventArgs.Empty);
    }

    private void UpdateLabel()
    {
        // A start date with a null end shows the start date, a dash and the null placeholder.
        this.Content = StartDate is null ? Text("HistorySpecificDate") : StartDate == EndDate ? FormatDate(StartDate) : $"{FormatDate(StartDate)} – {FormatDate(EndDate)}";
    }

    protected override void OnClick()
    {
        // Base OnClick is not called, so Click is raised here.
        RaiseEvent(new RoutedEventArgs(ClickEvent, this));
        if (_popup is null)
        {
            _calendar = new HistoryDateRangeCalendar(this);
            _popup = new Popup {PlacementTarget = this, Placement = PlacementMode.Bottom, Child = _calendar, StaysOpen = false, AllowsTransparency = true, VerticalOffset = 2};
            _popup.SetBinding(Popup.IsOpenProperty, new System.Windows.Data.Binding(nameof(IsCalendarOpen)) { Source = this, Mode = System.Windows.Data.BindingMode.TwoWay });
            _popup.PreviewMouseLeftButtonDown += HandlePopupPreviewMouseLeftButtonDown;
            _popup.Opened += (_, _) => _calendar.Open();
            _popup.Closed += (_, _) => _calendar.ResetSelection();
        }

        // A press on the button closes the popup (StaysOpen is false) before this click runs. With
        // the flag set, IsCalendarOpen is already false and the popup stays shut.
        var shouldToggle = IsCalendarOpen || !suppressPopupReopen;
        suppressPopupReopen = false;

        if (shouldToggle)
        {
            SetCurrentValue(IsCalendarOpenProperty, !IsCalendarOpen);
        }
    }

    private void HandlePopupPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only points that hit this picker count, so presses inside the calendar leave the flag
        // alone.
        if (InputHitTest(e.GetPosition(this)) is not null)
        {
            suppressPopupReopen = true;
        }
    }
}
