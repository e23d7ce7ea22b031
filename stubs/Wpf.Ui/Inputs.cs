/*
 * Stand-in for WPF-UI's input controls (Wpf.Ui.Controls): ToggleSwitch, NumberBox, AutoSuggestBox,
 * TextBox with a placeholder, PasswordBox, ListView and CalendarDatePicker, each on the WPF control
 * it extends. Their looks are in Themes/Generic.xaml.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>An on/off switch.</summary>
public class ToggleSwitch : ToggleButton
{
    static ToggleSwitch() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ToggleSwitch), new FrameworkPropertyMetadata(typeof(ToggleSwitch)));
}

/// <summary>A text box showing PlaceholderText while it is empty.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(TextBox), new PropertyMetadata(string.Empty));

    static TextBox() =>
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBox), new FrameworkPropertyMetadata(typeof(TextBox)));

    public string PlaceholderText { get => (string)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }
}

/// <summary>
/// A text box holding a number: typed text becomes Value on Enter or when focus leaves (empty text
/// gives null, other text that is no number is put back), and every change of Value raises
/// ValueChanged.
/// </summary>
public class NumberBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double?), typeof(NumberBox),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (box, _) => ((NumberBox)box).OnValueChanged()));
    public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(NumberBox));

    public double? Value { get => (double?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    public event RoutedEventHandler ValueChanged
    {
        add => AddHandler(ValueChangedEvent, value);
        remove => RemoveHandler(ValueChangedEvent, value);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.Key == Key.Enter) Commit();
        base.OnKeyDown(e);
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        Commit();
        base.OnLostKeyboardFocus(e);
    }

    /// <summary>
    /// Unlike WPF-UI's NumberBox, the stub has no Minimum, Maximum or spin buttons, so a committed
    /// number is taken as typed, with no clamping.
    /// </summary>
    private void Commit()
    {
        if (string.IsNullOrWhiteSpace(Text)) SetCurrentValue(ValueProperty, null);
        else if (double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var typed)) SetCurrentValue(ValueProperty, typed);
        ShowValue();
    }

    private void OnValueChanged()
    {
        ShowValue();
        RaiseEvent(new RoutedEventArgs(ValueChangedEvent, this));
    }

    private void ShowValue()
    {
        var text = Value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;
        if (Text != text) Text = text;
    }
}

/// <summary>A password field; Password and PasswordChanged come from the WPF PasswordBox inside it.</summary>
public class PasswordBox : UserControl
{
    public static readonly RoutedEvent PasswordChangedEvent =
        System.Windows.Controls.PasswordBox.PasswordChangedEvent.AddOwner(typeof(PasswordBox));

    private readonly System.Windows.Controls.PasswordBox input = new()
    {
        BorderThickness = new Thickness(0),
        Background = Brushes.Transparent,
        Padding = new Thickness(2),
        VerticalContentAlignment = VerticalAlignment.Center
    };

    static PasswordBox()
    {
        BorderBrushProperty.OverrideMetadata(typeof(PasswordBox), new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x8A))));
        BorderThicknessProperty.OverrideMetadata(typeof(PasswordBox), new FrameworkPropertyMetadata(new Thickness(1)));
        BackgroundProperty.OverrideMetadata(typeof(PasswordBox), new FrameworkPropertyMetadata(Brushes.White));
        FocusableProperty.OverrideMetadata(typeof(PasswordBox), new FrameworkPropertyMetadata(true));
    }

    public PasswordBox()
    {
        IsTabStop = false;
        Content = input;
    }

    /// <summary>
    /// Password here is a plain property over the inner field, not a dependency property as in
    /// WPF-UI, so it cannot be the target of a binding.
    /// </summary>
    public string Password { get => input.Password; set => input.Password = value; }

    public event RoutedEventHandler PasswordChanged
    {
        add => AddHandler(PasswordChangedEvent, value);
        remove => RemoveHandler(PasswordChangedEvent, value);
    }

    /// <summary>Focus given to the control goes on to the field inside.</summary>
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this)) input.Focus();
    }
}

/// <summary>The WPF list view.</summary>
public class ListView : System.Windows.Controls.ListView
{
}

public enum AutoSuggestionBoxTextChangeReason { UserInput, ProgrammaticChange }

public class AutoSuggestBoxTextChangedEventArgs : EventArgs
{
    internal AutoSuggestBoxTextChangedEventArgs(AutoSuggestionBoxTextChangeReason reason) => Reason = reason;

    public AutoSuggestionBoxTextChangeReason Reason { get; }
}

public class AutoSuggestBoxSuggestionChosenEventArgs : EventArgs
{
    internal AutoSuggestBoxSuggestionChosenEventArgs(object selectedItem) => SelectedItem = selectedItem;

    public object SelectedItem { get; }
}

/// <summary>
/// WPF-UI passes the submitted text as QueryText, but these arguments carry nothing, so a handler
/// has to read Text from the box.
/// </summary>
public class AutoSuggestBoxQuerySubmittedEventArgs : EventArgs
{
}

/// <summary>
/// A text box with a drop-down of suggestions: typing filters OriginalItemsSource to the items
/// containing the text and opens the list, a click on one chooses it, Enter submits the query.
/// </summary>
public class AutoSuggestBox : ItemsControl
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(AutoSuggestBox),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (box, _) => ((AutoSuggestBox)box).OnTextChanged()));
    public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
        nameof(PlaceholderText), typeof(string), typeof(AutoSuggestBox), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty IsSuggestionListOpenProperty = DependencyProperty.Register(
        nameof(IsSuggestionListOpen), typeof(bool), typeof(AutoSuggestBox), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    public static readonly DependencyProperty OriginalItemsSourceProperty = DependencyProperty.Register(
        nameof(OriginalItemsSource), typeof(IList), typeof(AutoSuggestBox));

    private System.Windows.Controls.TextBox? textBox;
    private AutoSuggestionBoxTextChangeReason changeReason = AutoSuggestionBoxTextChangeReason.ProgrammaticChange;

    static AutoSuggestBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(AutoSuggestBox), new FrameworkPropertyMetadata(typeof(AutoSuggestBox)));
        IsTabStopProperty.OverrideMetadata(typeof(AutoSuggestBox), new FrameworkPropertyMetadata(false));
    }

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public string PlaceholderText { get => (string)GetValue(PlaceholderTextProperty); set => SetValue(PlaceholderTextProperty, value); }
    public bool IsSuggestionListOpen { get => (bool)GetValue(IsSuggestionListOpenProperty); set => SetValue(IsSuggestionListOpenProperty, value); }
    public IList? OriginalItemsSource { get => (IList?)GetValue(OriginalItemsSourceProperty); set => SetValue(OriginalItemsSourceProperty, value); }

    public event TypedEventHandler<AutoSuggestBox, AutoSuggestBoxTextChangedEventArgs>? TextChanged;
    public event TypedEventHandler<AutoSuggestBox, AutoSuggestBoxSuggestionChosenEventArgs>? SuggestionChosen;
    public event TypedEventHandler<AutoSuggestBox, AutoSuggestBoxQuerySubmittedEventArgs>? QuerySubmitted;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        textBox = GetTemplateChild("PART_TextBox") as System.Windows.Controls.TextBox;
        if (textBox is not null)
        {
            textBox.Text = Text;
            textBox.TextChanged += (_, _) => OnTyped();
            textBox.KeyDown += OnTextBoxKeyDown;
        }
        // Chosen on the press itself, so the text box keeps the focus.
        if (GetTemplateChild("PART_SuggestionsList") is ItemsControl list) list.PreviewMouseLeftButtonDown += OnSuggestionPressed;
    }

    /// <summary>Focus given to the control goes on to its text box.</summary>
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this)) textBox?.Focus();
    }

    private void OnTyped()
    {
        // Text set in code reaches the text box with the same value and is not user input.
        if (textBox is null || textBox.Text == Text) return;
        changeReason = AutoSuggestionBoxTextChangeReason.UserInput;
        try { SetCurrentValue(TextProperty, textBox.Text); }
        finally { changeReason = AutoSuggestionBoxTextChangeReason.ProgrammaticChange; }
        var typed = Text;
        var matches = (OriginalItemsSource ?? Array.Empty<object>()).Cast<object?>()
            .Where(item => typed.Length > 0 && (item?.ToString() ?? string.Empty).Contains(typed, StringComparison.OrdinalIgnoreCase))
            .ToList();
        ItemsSource = matches;
        SetCurrentValue(IsSuggestionListOpenProperty, matches.Count > 0);
    }

    private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && IsSuggestionListOpen)
        {
            SetCurrentValue(IsSuggestionListOpenProperty, false);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            SetCurrentValue(IsSuggestionListOpenProperty, false);
            QuerySubmitted?.Invoke(this, new AutoSuggestBoxQuerySubmittedEventArgs());
        }
    }

    private void OnSuggestionPressed(object sender, MouseButtonEventArgs e)
    {
        var list = (ItemsControl)sender;
        if (e.OriginalSource is not DependencyObject source || ContainerFromElement(list, source) is not { } container) return;
        var item = list.ItemContainerGenerator.ItemFromContainer(container);
        if (item == DependencyProperty.UnsetValue) return;
        e.Handled = true;
        SetCurrentValue(IsSuggestionListOpenProperty, false);
        // Text set by a chosen suggestion reaches TextChanged as ProgrammaticChange, because the
        // stub's reason enum lacks the SuggestionChosen member that WPF-UI has.
        SetCurrentValue(TextProperty, item?.ToString() ?? string.Empty);
        SuggestionChosen?.Invoke(this, new AutoSuggestBoxSuggestionChosenEventArgs(item!));
    }

    private void OnTextChanged()
    {
        if (textBox is not null && textBox.Text != Text) textBox.Text = Text;
        TextChanged?.Invoke(this, new AutoSuggestBoxTextChangedEventArgs(changeReason));
    }
}

/// <summary>
/// A button holding a date picker's calendar state for the subclass that opens its own calendar:
/// IsCalendarOpen tells whether it is open, FirstDayOfWeek starts the weeks and IsTodayHighlighted
/// marks today.
/// </summary>
public class CalendarDatePicker : System.Windows.Controls.Button
{
    /// <summary>
    /// WPF-UI's picker opens its calendar popup on click and holds the picked Date. This button
    /// does nothing when clicked and has no Date.
    /// </summary>
    public static readonly DependencyProperty IsCalendarOpenProperty = DependencyProperty.Register(
        nameof(IsCalendarOpen), typeof(bool), typeof(CalendarDatePicker), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
    public static readonly DependencyProperty FirstDayOfWeekProperty = DependencyProperty.Register(
        nameof(FirstDayOfWeek), typeof(DayOfWeek), typeof(CalendarDatePicker), new PropertyMetadata(CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek));
    public static readonly DependencyProperty IsTodayHighlightedProperty = DependencyProperty.Register(
        nameof(IsTodayHighlighted), typeof(bool), typeof(CalendarDatePicker), new PropertyMetadata(true));

    public bool IsCalendarOpen { get => (bool)GetValue(IsCalendarOpenProperty); set => SetValue(IsCalendarOpenProperty, value); }
    public DayOfWeek FirstDayOfWeek { get => (DayOfWeek)GetValue(FirstDayOfWeekProperty); set => SetValue(FirstDayOfWeekProperty, value); }
    public bool IsTodayHighlighted { get => (bool)GetValue(IsTodayHighlightedProperty); set => SetValue(IsTodayHighlightedProperty, value); }
}
