/*
 * Drives the date popup of HistoryCalendarDatePicker. It builds 42 day buttons once, and
 * RefreshDays relabels them from the displayed month, the range being chosen and the owner's
 * committed range and meeting dates. Clicks, hover, focus and month buttons only change month,
 * anchor and preview, then call RefreshDays. In single-day mode one click commits. In range mode
 * the first click sets anchor and the second commits both ends to the owner and closes the popup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZalreLia.Controls;

public partial class HistoryDateRangeCalendar : UserControl {
    private readonly HistoryCalendarDatePicker owner;
    /// <summary>
    /// First day of the displayed month. The default value means it is not set yet, and RefreshDays
    /// then draws nothing.
    /// </summary>
    private DateTime month;
    /// <summary>
    /// First clicked day of a range still being chosen. It is non-null only in range mode, between
    /// the two clicks.
    /// </summary>
    private DateTime? anchor;
    /// <summary>
    /// Day under the mouse or keyboard focus while anchor is set, shown as the tentative other end.
    /// </summary>
    private DateTime? preview;

    private bool IsRangeMode => DateRangeMode.IsChecked == true;

    /// <summary>
    /// Formatting culture: the culture of the localized resources, falling back to the current culture.
    /// </summary>
    private System.Globalization.CultureInfo Culture => Properties.Resources.Culture ?? System.Globalization.CultureInfo.CurrentCulture;

    public HistoryDateRangeCalendar( HistoryCalendarDatePicker owner ) {
        this.owner = owner;
        InitializeComponent();
        SingleDayMode.Content = HistoryCalendarDatePicker.Text( "HistorySingleDateMode" );
        DateRangeMode.Content = HistoryCalendarDatePicker.Text( "HistoryDateRangeMode" );
        FromLabel.Text = HistoryCalendarDatePicker.Text( "HistoryDateFrom" );
        ToLabel.Text = HistoryCalendarDatePicker.Text( "HistoryDateTo" );
        ClearRange.Content = HistoryCalendarDatePicker.Text( "HistoryClearFilters" );

        // Six rows of seven cells fit any month whatever its first weekday. The buttons are
        // reused, and only their DataContext changes.
        for( var i = 0; i < 42; i++ ) {
            var button = new Button {
                Style = (Style)Resources[ "RangeDayButton" ],
            };
            button.Click += HandleDayClick;
            button.MouseEnter += ( _, _ ) => PreviewDay( button );
            // Keyboard focus previews like hover does, so arrow navigation also shows the
            // tentative range.
            button.GotKeyboardFocus += ( _, _ ) => PreviewDay( button );
            Days.Children.Add( button );
        }
        // This raises HandleModeChanged, which sets today's month and draws the grid. It runs
        // after the buttons exist, so there are cells to fill.
        SingleDayMode.IsChecked = true;
    }

    /// <summary>
    /// Opens the month that contains the current selection or today.
    /// </summary>
    internal void Open() {
        var selected = owner.StartDate ?? DateTime.Today;
        month = new( selected.Year, selected.Month, 1 );
        ResetSelection();
        // The focus raises GotKeyboardFocus, but PreviewDay ignores it because anchor was just
        // cleared.
        FocusDay( selected );
    }

    /// <summary>
    /// Ends an in-progress range without changing the committed filter.
    /// </summary>
    internal void ResetSelection() {
        preview = anchor = null;
        month = month == default ? new( DateTime.Today.Year, DateTime.Today.Month, 1 ) : month;
        RefreshDays();
    }

    /// <summary>
    /// Regenerates the visible month and applies its range and meeting states.
    /// </summary>
    internal void RefreshDays() {
        if( month == default ) {
            return;
        }
        MonthLabel.Text = month.ToString( "Y", Culture );
        // Previous is disabled only at January of year 1 and Next only at December 9999, so
        // ChangeMonth's AddMonths stays within DateTime.
        PreviousMonth.IsEnabled = month > DateTime.MinValue.Date;
        NextMonth.IsEnabled = month.Year < 9999 || month.Month < 12;
        System.Windows.Automation.AutomationProperties.SetName(
            PreviousMonth,
            PreviousMonth.IsEnabled ? month.AddMonths( -1 ).ToString( "Y", Culture ) : string.Empty );
        System.Windows.Automation.AutomationProperties.SetName(
            NextMonth,
            NextMonth.IsEnabled ? month.AddMonths( 1 ).ToString( "Y", Culture ) : string.Empty );

        Weekdays.Children.Clear();
        // Headers rotate from the owner's first weekday. With Monday first, the modulo wraps
        // offset 6 to Sunday.
        for( var offset = 0; offset < 7; offset++ ) {
            Weekdays.Children.Add( new TextBlock {
                Text = Culture.DateTimeFormat.GetShortestDayName(
                    (DayOfWeek)( ( (int)owner.FirstDayOfWeek + offset ) % 7 ) ),
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = System.Windows.Media.Brushes.DimGray,
                FontSize = 12,
            } );
        }

        var start = anchor ?? owner.StartDate;
        var end = anchor is null ? owner.EndDate : preview ?? anchor;
        // Single-day mode highlights only a committed one-day filter. A multi-day range shows
        // nothing here.
        if( !IsRangeMode && start != end ) {
            start = end = null;
        }
        // Hovering before the anchor gives a reversed pair, which is swapped so the highlight runs
        // forward.
        if( start > end ) {
            ( start, end ) = ( end, start );
        }
        // Example: a month starting Wednesday with Monday first gives (3 - 1 + 7) % 7 = 2, so
        // cells 0 and 1 show the previous month's last two days.
        var firstColumn = ( (int)month.DayOfWeek - (int)owner.FirstDayOfWeek + 7 ) % 7;
        for( var index = 0; index < Days.Children.Count; index++ ) {
            var button = (Button)Days.Children[ index ];
            // Tick arithmetic, unlike AddDays, lets cells before year 1 or after 9999 be found and
            // hidden without an exception. Hidden keeps their grid slot.
            var ticks = month.Ticks + ( index - firstColumn ) * TimeSpan.TicksPerDay;
            var inMonth = ticks >= DateTime.MinValue.Ticks && ticks <= DateTime.MaxValue.Ticks;
            button.Visibility = inMonth ? Visibility.Visible : Visibility.Hidden;
            if( !inMonth ) {
                continue;
            }
            var date = new DateTime( ticks );
            var inRange = start is not null && end is not null && date >= start && date <= end;
            // In the committed view both ends are endpoints. While a range is being chosen, only
            // the anchor is.
            var endpoint = anchor is null ? date == start || date == end : date == anchor;
            button.DataContext = new DayState(
                date,
                date.Day.ToString( Culture ),
                date.Month != month.Month,
                owner.MeetingDates?.Contains( date ) == true,
                owner.IsTodayHighlighted && date == DateTime.Today,
                inRange && date > start!.Value,
                inRange && date < end!.Value,
                endpoint,
                anchor is not null && date == preview && !endpoint );
            System.Windows.Automation.AutomationProperties.SetName(
                button,
                date.ToString( "D", Culture ) +
                ( IsRangeMode && date == start ? ", " + FromLabel.Text : string.Empty ) +
                ( IsRangeMode && date == end ? ", " + ToLabel.Text : string.Empty ) );
        }
        FromValue.Text = HistoryCalendarDatePicker.FormatDate( anchor ?? owner.StartDate );
        ToValue.Text = HistoryCalendarDatePicker.FormatDate( anchor is null ? owner.EndDate : null );
        // The day count is inclusive, so the 3rd to the 5th reports 3. EndDate is read with the
        // null-forgiving operator whenever StartDate is set.
        SelectionStatus.Text = IsRangeMode
            ? ( anchor is null
                ? owner.StartDate is null
                    ? HistoryCalendarDatePicker.Text( "HistoryChooseStartDate" )
                    : string.Format(
                        Culture,
                        HistoryCalendarDatePicker.Text( "HistorySelectedDays" ),
                        ( owner.EndDate!.Value - owner.StartDate.Value ).Days + 1 )
                : HistoryCalendarDatePicker.Text( "HistoryChooseEndDate" ) )
            : HistoryCalendarDatePicker.Text( "HistoryChooseDate" );
    }

    private void HandleModeChanged( object sender, RoutedEventArgs e ) {
        RangeSummary.Visibility = IsRangeMode ? Visibility.Visible : Visibility.Collapsed;
        // Dropping the anchor keeps a half-made range from carrying across modes.
        ResetSelection();
    }

    private void HandleDayClick( object sender, RoutedEventArgs e ) {
        var date = ( (DayState)( (Button)sender ).DataContext ).Date;
        if( !IsRangeMode ) {
            CompleteSelection( date, date );
        } else if( anchor is null ) {
            anchor = date;
            preview = null;
            RefreshDays();
        } else {
            // Passes the ends in click order, which may be reversed.
            CompleteSelection( anchor.Value, date );
        }
    }

    private void CompleteSelection( DateTime start, DateTime end ) {
        owner.SetRange( start, end );
        // SetCurrentValue closes the popup without replacing a binding on IsCalendarOpen.
        owner.SetCurrentValue( Wpf.Ui.Controls.CalendarDatePicker.IsCalendarOpenProperty, false );
        owner.Focus();
    }

    private void PreviewDay( Button button ) {
        if( anchor is null || button.DataContext is not DayState state ) {
            return;
        }
        preview = state.Date;
        RefreshDays();
    }

    private void HandleDaysMouseLeave( object sender, MouseEventArgs e ) {
        preview = null;
        RefreshDays();
    }

    private void ChangeMonth( int delta ) {
        month = month.AddMonths( delta );
        // The anchor survives, so a range can span months. The preview is cleared because its cell
        // may no longer be shown.
        preview = null;
        RefreshDays();
    }

    private void HandlePreviousMonth( object sender, RoutedEventArgs e ) => ChangeMonth( -1 );

    private void HandleNextMonth( object sender, RoutedEventArgs e ) => ChangeMonth( 1 );

    private void HandleClear( object sender, RoutedEventArgs e ) => owner.SetRange( null, null );

    /// <summary>
    /// When the date is not among the visible cells, nothing gets focus.
    /// </summary>
    private void FocusDay( DateTime date ) => Days.Children.OfType<Button>()
        .FirstOrDefault( button => button.DataContext is DayState state && state.Date == date )?.Focus();

    /// <summary>
    /// Because this handles PreviewKeyDown, it sees keys before the focused day button does.
    /// </summary>
    private void HandleCalendarKeyDown( object sender, KeyEventArgs e ) {
        if( e.Key == Key.Escape ) {
            owner.SetCurrentValue( Wpf.Ui.Controls.CalendarDatePicker.IsCalendarOpenProperty, false );
            owner.Focus();
            e.Handled = true;
            return;
        }

        if( Keyboard.FocusedElement is not Button button || button.DataContext is not DayState state ) {
            return;
        }
        var delta = e.Key switch {
            Key.Left => -1,
            Key.Right => 1,
            Key.Up => -7,
            Key.Down => 7,
            _ => 0,
        };
        if( delta == 0 && e.Key != Key.PageUp && e.Key != Key.PageDown ) {
            return;
        }

        DateTime selected;
        try {
            // AddMonths clamps the day, so PageDown from January 31 lands on February 28 or 29.
            selected = delta == 0
                ? state.Date.AddMonths( e.Key == Key.PageUp ? -1 : 1 )
                : state.Date.AddDays( delta );
        } catch( ArgumentOutOfRangeException ) {
            e.Handled = true;
            return;
        }
        // Moving the displayed month keeps the new day visible. Focusing it then previews it
        // through GotKeyboardFocus.
        month = new( selected.Year, selected.Month, 1 );
        RefreshDays();
        FocusDay( selected );
        e.Handled = true;
    }

    /// <summary>
    /// Per-cell state used as a button's DataContext. Number is the content through the
    /// RangeDayButton style, and Date is read back on click and focus.
    /// </summary>
    private sealed record DayState(
        DateTime Date,
        string Number,
        bool IsOtherMonth,
        bool HasMeeting,
        bool IsToday,
        bool ConnectLeft,
        bool ConnectRight,
        bool IsEndpoint,
        bool IsPreviewEnd );
}
