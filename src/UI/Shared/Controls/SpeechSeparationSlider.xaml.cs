/*
 * Code-behind for the preset radio buttons, the fine-tune slider and the help popup. Value is
 * coerced to a whole number of milliseconds from 100 through 800 and bound two-way to the inner
 * slider. Every change re-syncs the preset marks and the help text and raises ValueChanged. Preset
 * clicks, mouse releases and navigation-key releases raise ValueCommitted. The help popup opens on
 * hover or focus and can be pinned by a click; pinning hooks the owning window's mouse and
 * deactivation events, and CloseHelp unhooks them.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using ZalreLia.Properties;

namespace ZalreLia.UI.Shared.Controls;

/// <summary>The shared preset buttons, quality slider, and explanatory popup.</summary>
public partial class SpeechSeparationSlider : UserControl
{
    /// <summary>Separation time in milliseconds, from 100 through 800.</summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(SpeechSeparationSlider),
            new FrameworkPropertyMetadata(
                300d,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((SpeechSeparationSlider)d).OnValueChanged(),
                (_, value) => double.IsFinite((double)value)
                    ? Math.Round(Math.Clamp((double)value, 100d, 800d))
                    : 300d));

    /// <summary>
    /// True from a help click until CloseHelp; while it is set, hover and focus loss leave the
    /// popup open.
    /// </summary>
    private bool pinned;
    /// <summary>
    /// Remembers which window's events were hooked, so CloseHelp unhooks that same window.
    /// </summary>
    private Window? helpOwner;

    /// <summary>Gets or sets separation time in milliseconds.</summary>
    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    /// <summary>Occurs while the slider value and preset selection change.</summary>
    public event EventHandler? ValueChanged;

    /// <summary>Occurs after mouse or keyboard adjustment completes.</summary>
    public event EventHandler? ValueCommitted;

    /// <summary>Hides the slider and help button, leaving only the preset row.</summary>
    internal void HideFineTuning()
    {
        FineTuneArea.Visibility = Visibility.Collapsed;
    }

    /// <summary>Initializes controls and visibility-based popup dismissal.</summary>
    public SpeechSeparationSlider()
    {
        InitializeComponent();
        // Two-way binding lets slider drags set Value, and the coerced value flows back to move
        // the thumb.
        LengthSlider.SetBinding(RangeBase.ValueProperty, new Binding(nameof(Value))
        {
            Source = this,
            Mode = BindingMode.TwoWay
        });
        AutomationProperties.SetName(HelpButton, SpeechSeparationText.Get("Help"));
        // The default value raises no change callback, so the preset marks and help text are
        // synced once here.
        OnValueChanged();
        IsVisibleChanged += (_, _) =>
        {
            // Hiding the control closes the popup so that it does not stay open over other
            // content.
            if (!IsVisible)
                CloseHelp();
        };
        Unloaded += (_, _) => CloseHelp();
    }

    /// <summary>Returns the user-facing explanation for a separation time.</summary>
    internal static string Describe(int value)
    {
        // Exact presets match first; other values fall to the range arms, so 250 is below normal
        // and 301 is above normal.
        return value switch
        {
            100 => SpeechSeparationText.Short,
            300 => ZalreLia.Properties.Resources.Normal,
            800 => SpeechSeparationText.Long,
            < 300 => SpeechSeparationText.Get("BelowNormal"),
            _ => SpeechSeparationText.Get("AboveNormal")
        };
    }

    /// <summary>Synchronizes derived text and preset marks after every value change.</summary>
    private void OnValueChanged()
    {
        // Returns early when called before InitializeComponent has assigned the named elements.
        if (HelpText is null)
            return;

        // At most one preset is checked; a value such as 450 clears all three. The exact
        // comparisons work because the value is always a whole number.
        ShortPreset.IsChecked = Value == 100;
        NormalPreset.IsChecked = Value == 300;
        LongPreset.IsChecked = Value == 800;
        HelpText.Text = string.Format(SpeechSeparationText.Get("Explanation"),
            (int)Value);
        AutomationProperties.SetHelpText(HelpButton, HelpText.Text);
        ValueChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Commits a mouse slider interaction.</summary>
    private void SliderReleased(object sender, MouseButtonEventArgs e)
    {
        // Fires on any left-button release over the slider, even without a change; listeners must
        // ignore unchanged values.
        ValueCommitted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Commits a completed keyboard slider interaction.</summary>
    private void SliderKeyUp(object sender, KeyEventArgs e)
    {
        // Only keys that move a slider commit, so Tab or typing does not.
        if (e.Key is Key.Left or Key.Right or Key.Up or Key.Down
            or Key.PageUp or Key.PageDown or Key.Home or Key.End)
        {
            ValueCommitted?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Selects one of the fixed presets.</summary>
    private void PresetClick(object sender, RoutedEventArgs e)
    {
        // Any sender other than Short or Long, meaning NormalPreset, gives 300. Value is set
        // before the commit, so listeners read the new value.
        Value = sender == ShortPreset
            ? 100
            : sender == LongPreset
                ? 800
                : 300;
        ValueCommitted?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Toggles the click-pinned explanation.</summary>
    private void HelpClick(object sender, RoutedEventArgs e)
    {
        // A second click on the help button unpins and closes the popup.
        if (pinned)
        {
            CloseHelp();
            return;
        }

        pinned = true;
        HelpPopup.IsOpen = true;
        // With no owning window nothing is hooked, and the pinned popup closes only through
        // another click, Escape, hiding or unloading.
        helpOwner = Window.GetWindow(this);
        if (helpOwner != null)
        {
            helpOwner.PreviewMouseDown += DismissHelpOnOutsideClick;
            helpOwner.Deactivated += DismissHelpOnDeactivation;
        }
    }

    /// <summary>Shows the explanation for hover and keyboard focus.</summary>
    private void HelpEnter(object sender, MouseEventArgs e)
    {
        HelpPopup.IsOpen = true;
    }

    /// <summary>Hides an unpinned hover explanation.</summary>
    private void HelpLeave(object sender, MouseEventArgs e)
    {
        // Stays open while the help button still has keyboard focus, so keyboard users keep the
        // explanation.
        if (!pinned && !HelpButton.IsKeyboardFocused)
            HelpPopup.IsOpen = false;
    }

    /// <summary>Shows the explanation when the keyboard reaches the help button.</summary>
    private void HelpFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        HelpPopup.IsOpen = true;
    }

    /// <summary>Hides an unpinned keyboard explanation.</summary>
    private void HelpBlur(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!pinned)
            HelpPopup.IsOpen = false;
    }

    /// <summary>Dismisses a click-pinned explanation when the owning window is clicked elsewhere.</summary>
    private void DismissHelpOnOutsideClick(object sender, MouseButtonEventArgs e)
    {
        // A click on the help button itself is left to HelpClick, which toggles the popup;
        // otherwise the popup would close here and reopen there.
        if (!HelpButton.IsMouseOver)
            CloseHelp();
    }

    /// <summary>Dismisses a click-pinned explanation when the owning window's focus moves away.</summary>
    private void DismissHelpOnDeactivation(object? sender, EventArgs e)
    {
        CloseHelp();
    }

    /// <summary>Closes the click-pinned explanation and detaches transient observers.</summary>
    private void CloseHelp()
    {
        // Unhooks and clears the owner first; repeated calls do nothing more than close the popup.
        if (helpOwner != null)
        {
            helpOwner.PreviewMouseDown -= DismissHelpOnOutsideClick;
            helpOwner.Deactivated -= DismissHelpOnDeactivation;
            helpOwner = null;
        }

        pinned = false;
        HelpPopup.IsOpen = false;
    }

    /// <summary>Dismisses a pinned explanation with Escape before focus moves away.</summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Handling Escape in the preview pass closes the popup before child controls or other
        // handlers react to the key.
        if (e.Key == Key.Escape && HelpPopup.IsOpen)
        {
            CloseHelp();
            e.Handled = true;
        }

        base.OnPreviewKeyDown(e);
    }
}
