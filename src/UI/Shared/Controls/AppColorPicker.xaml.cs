/*
 * Implements a drop-down color chooser: the toggle button shows the committed SelectedColor, and
 * opening it starts a ColorSelectionSession whose preview the palette swatches, the hidden
 * DetailsEditor (fed by the opacity and RGB boxes) and the hex box all write through Preview.
 * UpdateDisplay is the single refresh path; it pushes the preview back into every view, using
 * guard flags so the change events this causes are not read as new user input. While the popup is
 * open, a global input hook watches for pointer-downs outside it. CommitSelection writes the
 * preview to SelectedColor and CancelSelection leaves SelectedColor unchanged; both bump
 * sessionVersion so deferred checks queued earlier do nothing.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalreLia.UI.Shared.Controls
{
    public partial class AppColorPicker : UserControl
    {
        /// <summary>
        /// Two-way by default, so a binding on SelectedColor receives committed picks without an
        /// explicit Mode.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
            nameof(SelectedColor),
            typeof(Color?),
            typeof(AppColorPicker),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, SelectedColorPropertyChanged));

        /// <summary>
        /// Bubbles with old and new values; it is raised on every SelectedColor change, including
        /// changes made from outside while no popup is open.
        /// </summary>
        public static readonly RoutedEvent SelectedColorChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(SelectedColorChanged),
            RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<Color?>),
            typeof(AppColorPicker));

        public event RoutedPropertyChangedEventHandler<Color?> SelectedColorChanged
        {
            add => AddHandler(SelectedColorChangedEvent, value);
            remove => RemoveHandler(SelectedColorChangedEvent, value);
        }

        public Color? SelectedColor
        {
            get => (Color?)GetValue(SelectedColorProperty);
            set => SetValue(SelectedColorProperty, value);
        }

        public string ColorLabel => ZalreLia.Properties.Resources.Color;

        /// <summary>
        /// Re-entrancy guards: updatingHex, syncingDetails and syncingNumbers are set while code
        /// writes to an input, so that input's change handler returns instead of treating the write
        /// as a user edit.
        /// </summary>
        private bool updatingHex;
        /// <summary>
        /// Set while a preview comes from the hex box, so UpdateDisplay leaves the box text (and
        /// caret) as the user typed it.
        /// </summary>
        private bool previewFromHex;
        private bool syncingDetails;
        /// <summary>
        /// False until InitializeComponent has created the named elements; the property-changed
        /// callback and change handlers do nothing before then.
        /// </summary>
        private bool ready;
        private bool returnKeyboardFocus;
        private bool inputHooked;
        /// <summary>
        /// Set by a pointer-down outside the popup border; when the popup then closes with the
        /// session still active, Closed commits instead of cancelling.
        /// </summary>
        private bool outsidePointerPending;
        /// <summary>
        /// Incremented on every open, commit and cancel; a deferred action captures it and does
        /// nothing if it has changed by the time it runs.
        /// </summary>
        private int sessionVersion;
        private bool syncingNumbers;
        /// <summary>
        /// The numeric box whose text is being applied; SetNumber skips it so the user's draft is
        /// not overwritten mid-edit.
        /// </summary>
        private TextBox? editingNumber;
        /// <summary>
        /// When set, it replaces the hex tooltip on the launcher button.
        /// </summary>
        private string? launcherLabel;
        private readonly ColorSelectionSession session = new();
        private bool hexInputValid = true;

        public AppColorPicker()
        {
            InitializeComponent();
            // Set only after InitializeComponent, so SelectedColor values applied during XAML
            // loading do not reach UpdateDisplay before its elements exist.
            ready = true;

            CurrentLabel.Text = Text("ColorPickerCurrent", "Current color");
            PreviewLabel.Text = Text("ColorPickerPreview", "New color");
            TitleLabel.Text = Text("ColorPickerTitle", "Choose color");
            OpacityLabel.Text = Text("ColorPickerOpacity", "Opacity");
            RgbExpander.Header = Text("ColorPickerRgb", "RGB values");
            PaletteLabel.Text = Text("ColorPickerPalette", "Common colors");
            SelectionHint.Text = Text("ColorPickerHint", "Click outside to apply · Esc to cancel");
            HexError.Text = Text("ColorPickerHexInvalid", "Enter #RRGGBB or #AARRGGBB.");
            System.Windows.Automation.AutomationProperties.SetName(Spectrum, Text("ColorPickerSpectrum", "Saturation and brightness"));
            System.Windows.Automation.AutomationProperties.SetHelpText(Spectrum, Text("ColorPickerSpectrumHelp", "Use arrow keys to adjust; hold Shift for larger steps."));
            System.Windows.Automation.AutomationProperties.SetName(HueSlider, Text("ColorPickerHue", "Hue"));
            System.Windows.Automation.AutomationProperties.SetName(AlphaSlider, OpacityLabel.Text);
            System.Windows.Automation.AutomationProperties.SetName(OpacityInput, OpacityLabel.Text + " (%)");
            foreach (var input in new[] { RedInput, GreenInput, BlueInput })
                System.Windows.Automation.AutomationProperties.SetName(input, "RGB " + input.Tag + " (0–255)");

            // Builds the palette in code; each button's Tag holds its Color, which Palette_Click
            // previews and UpdateDisplay compares for the highlight.
            foreach (var c in new[]
            {
                Colors.White, Colors.Black, Colors.Yellow, Colors.Red,
                Colors.LimeGreen, Colors.DodgerBlue, Colors.Cyan, Colors.Orange,
                Colors.MediumPurple, Colors.HotPink, Colors.Gray, Colors.Transparent
            })
            {
                var button = new Button
                {
                    Height = 30,
                    Margin = new Thickness(3),
                    Tag = c,
                    ToolTip = ColorSelectionSession.Format(c),
                    Style = (Style)FindResource("AppColorPickerSwatchStyle")
                };
                System.Windows.Automation.AutomationProperties.SetName(button, ColorSelectionSession.Format(c));
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                // The inner swatch sits on a checker background so partly transparent colors, such
                // as the Transparent entry, stay visible.
                button.Content = new Border
                {
                    Background = (Brush)FindResource("ColorPickerCheckerBrush"),
                    Height = 22,
                    CornerRadius = new CornerRadius(2),
                    Child = new Border { Background = new SolidColorBrush(c), CornerRadius = new CornerRadius(2) }
                };
                button.Click += Palette_Click;
                Palette.Children.Add(button);
            }

            // Leaving the tree, hiding or disabling the control discards an open session without
            // moving focus back to the button.
            Unloaded += (_, _) => CancelSelection(false);
            IsVisibleChanged += (_, _) => { if (!IsVisible) CancelSelection(false); };
            IsEnabledChanged += (_, _) => { if (!IsEnabled) CancelSelection(false); };

            UpdateDisplay();
        }

        /// <summary>
        /// Looks the key up in the app resources for the current resource culture; a missing key
        /// yields the English fallback.
        /// </summary>
        private static string Text(string key, string fallback) =>
            ZalreLia.Properties.Resources.ResourceManager.GetString(key, ZalreLia.Properties.Resources.Culture) ?? fallback;

        private static void SelectedColorPropertyChanged(DependencyObject value, DependencyPropertyChangedEventArgs args)
        {
            var picker = (AppColorPicker)value;
            // An outside change while the popup is open is handed to the session through Rebase
            // rather than ignored.
            if (picker.session.IsActive)
                picker.session.Rebase((Color?)args.NewValue);
            if (picker.ready)
                picker.UpdateDisplay();
            picker.RaiseEvent(new RoutedPropertyChangedEventArgs<Color?>((Color?)args.OldValue, (Color?)args.NewValue, SelectedColorChangedEvent));
        }

        private void UpdateDisplay()
        {
            var value = SelectedColor;
            var preview = session.IsActive ? session.Preview : value;
            ButtonSwatch.Background = new SolidColorBrush(value ?? Colors.Transparent);
            var hex = ColorSelectionSession.Format(value);
            // With a fully opaque color and formatted text of the form #AARRGGBB, the alpha digits
            // are dropped: #FFFF0000 is shown as #FF0000.
            ButtonHex.Text = !value.HasValue ? "—" : value.Value.A == 255 ? "#" + hex.Substring(3) : hex;
            PickerButton.ToolTip = launcherLabel ?? (value.HasValue ? hex : ZalreLia.Properties.Resources.Color);
            PreviewSwatch.Background = new SolidColorBrush(preview ?? Colors.Transparent);
            PreviewHex.Text = preview.HasValue ? ColorSelectionSession.Format(preview) : "—";
            // During a session the left swatch keeps showing the color the session began from,
            // while the right swatch follows the preview.
            OriginalSwatch.Background = new SolidColorBrush(session.IsActive ? session.Original ?? Colors.Transparent : value ?? Colors.Transparent);
            OriginalHex.Text = ColorSelectionSession.Format(session.IsActive ? session.Original : value);
            // Skipped when the preview came from the hex box itself; otherwise reformatting would
            // replace partial or differently written text the user is typing.
            if (!previewFromHex)
            {
                updatingHex = true;
                try { HexInput.Text = ColorSelectionSession.Format(preview); }
                finally { updatingHex = false; }
            }
            // Every refresh clears the hex error, because the box now holds either formatted text
            // or the valid text that produced the preview.
            SetHexValid(true);
            SyncDetails();
            SyncNumbers();

            var detailColor = preview ?? Colors.Transparent;
            // Horizontal ramp from fully transparent to fully opaque in the preview's RGB, so the
            // opacity slider shows what each alpha looks like.
            AlphaSlider.Background = new LinearGradientBrush(
                Color.FromArgb(0, detailColor.R, detailColor.G, detailColor.B),
                Color.FromArgb(255, detailColor.R, detailColor.G, detailColor.B),
                0);
            foreach (Button button in Palette.Children)
            {
                // Equality includes alpha, so a palette color shown at partial opacity is not
                // highlighted.
                var selected = preview.HasValue && (Color)button.Tag == preview.Value;
                button.BorderBrush = (Brush)FindResource(selected ? "AppAccentBrush" : "AppBorderBrush");
                button.BorderThickness = new Thickness(selected ? 2 : 1);
            }
        }

        private void SyncDetails()
        {
            syncingDetails = true;
            try
            {
                var target = session.IsActive ? session.Preview : SelectedColor;
                // Writes only on a real difference, which avoids an extra change notification from
                // the editor; a null color is sent as Transparent.
                if (DetailsEditor.SelectedColor != (target ?? Colors.Transparent))
                    DetailsEditor.SelectedColor = target ?? Colors.Transparent;
            }
            finally { syncingDetails = false; }
        }

        internal void ConfigureMenuLauncher(string label)
        {
            launcherLabel = label;
            // Replaces the swatch and hex text with a plain label; UpdateDisplay keeps writing to
            // those detached elements, but they are no longer shown.
            PickerButton.Content = new TextBlock
            {
                Text = label,
                FontSize = 12,
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            PickerButton.Background = Brushes.Transparent;
            PickerButton.BorderThickness = new Thickness(0);
            PickerButton.HorizontalContentAlignment = HorizontalAlignment.Left;
            System.Windows.Automation.AutomationProperties.SetName(PickerButton, label);
            UpdateDisplay();
        }

        internal void OpenSelection()
        {
            // Ignored while disabled or while a session is already running, so repeated clicks or
            // keys cannot restart the session and lose its original color.
            if (!IsEnabled || PickerPopup.IsOpen || session.IsActive) return;
            session.Begin(SelectedColor);
            sessionVersion++;
            outsidePointerPending = false;
            returnKeyboardFocus = false;
            // Each session starts with the RGB section collapsed.
            RgbExpander.IsExpanded = false;
            UpdateDisplay();
            ConstrainPopup();
            PickerPopup.IsOpen = true;
        }

        private void ConstrainPopup()
        {
            // Sizes the popup to the working area of the screen that holds the button's top-left
            // corner.
            var origin = PickerButton.PointToScreen(new Point(0, 0));
            var area = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)origin.X, (int)origin.Y)).WorkingArea;
            var dpi = VisualTreeHelper.GetDpi(this);
            // Screen areas are in device pixels and are divided by the DPI scale to get layout
            // units; for example, a 1080-pixel working height at 150% gives 720 - 32 = 688, never
            // less than 100.
            PopupBorder.MaxHeight = Math.Max(100, area.Height / dpi.DpiScaleY - 32);
            PopupBorder.MaxWidth = Math.Max(100, area.Width / dpi.DpiScaleX - 24);
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            // Moving to a monitor with a different DPI recomputes the limits only while the popup
            // is open.
            if (ready && PickerPopup.IsOpen) ConstrainPopup();
        }

        private void Preview(Color color)
        {
            if (!session.IsActive) return;
            session.SetPreview(color);
            UpdateDisplay();
        }

        private void CommitSelection()
        {
            if (!session.IsActive) return;
            // The session is completed before the new value is written.
            var color = session.Complete(true);
            sessionVersion++;
            outsidePointerPending = false;
            DetachInput();
            returnKeyboardFocus = false;
            // SetCurrentValue changes the effective value without replacing a binding set on
            // SelectedColor, so the two-way binding carries the commit outward.
            SetCurrentValue(SelectedColorProperty, color);
            UpdateDisplay();
            // Closing last raises Closed, which restores the button's state and focus.
            PickerPopup.IsOpen = false;
        }

        internal void CancelSelection(bool keyboardFocus)
        {
            if (session.IsActive) session.Complete(false);
            sessionVersion++;
            outsidePointerPending = false;
            DetachInput();
            UpdateDisplay();
            // Stored before closing so the Closed handler, which runs on close, knows whether to
            // move focus back to the button.
            returnKeyboardFocus = keyboardFocus;
            PickerPopup.IsOpen = false;
        }

        private void PickerButton_Click(object sender, RoutedEventArgs e) => OpenSelection();

        private void DetachInput()
        {
            if (!inputHooked) return;
            // The hook is on the application-wide InputManager; it must be removed when the
            // session ends, or this control would keep receiving all input.
            System.Windows.Input.InputManager.Current.PreProcessInput -= Picker_PreProcessInput;
            inputHooked = false;
        }

        /// <summary>
        /// Sees every pointer-down in the app before routing, including ones outside the popup's
        /// window, and measures them relative to the popup border.
        /// </summary>
        private void Picker_PreProcessInput(object sender, PreProcessInputEventArgs e)
        {
            if (e.StagingItem.Input is MouseButtonEventArgs mouse
                && mouse.RoutedEvent == Mouse.PreviewMouseDownEvent
                && mouse.ButtonState == MouseButtonState.Pressed)
            {
                HandlePointerDown(mouse.GetPosition(PopupBorder));
                return;
            }

            if (e.StagingItem.Input is TouchEventArgs touch && touch.RoutedEvent == PreviewTouchDownEvent)
                HandlePointerDown(touch.GetTouchPoint(PopupBorder).Position);
        }

        internal void HandlePointerDown(Point point)
        {
            if (!session.IsActive || !PickerPopup.IsOpen) return;
            // Coordinates are relative to PopupBorder, so a click 10 units left of it has X = -10
            // and counts as outside; a click inside clears any earlier pending flag.
            outsidePointerPending = point.X < 0 || point.Y < 0
                || point.X > PopupBorder.ActualWidth || point.Y > PopupBorder.ActualHeight;
            if (!outsidePointerPending) return;
            var version = sessionVersion;
            // Deferred until the current input has been processed; it commits only if that input
            // has closed the popup, and otherwise clears the flag.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                if (version != sessionVersion || !session.IsActive) return;
                if (!PickerPopup.IsOpen) CommitSelection();
                else outsidePointerPending = false;
            });
        }

        private void PickerButton_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // F4, or Alt+Down (reported as Key.System with the real key in SystemKey), opens the
            // picker from the keyboard.
            if (e.Key == Key.F4 || (e.Key == Key.System && e.SystemKey == Key.Down))
            {
                OpenSelection();
                e.Handled = true;
            }
        }

        private void PickerPopup_Opened(object? sender, EventArgs e)
        {
            PickerButton.IsChecked = true;
            DropDownIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.ChevronUp24;
            // With the button not hit-testable, a click on it while open counts as an outside
            // pointer-down instead of toggling the button again.
            PickerButton.IsHitTestVisible = false;
            if (!inputHooked)
            {
                System.Windows.Input.InputManager.Current.PreProcessInput += Picker_PreProcessInput;
                inputHooked = true;
            }
            // Each opening starts scrolled to the top, and focus goes to the spectrum once queued
            // input has been handled.
            PopupScroll.ScrollToTop();
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
            {
                // A short-lived or disabled popup may already be gone before this posted action runs.
                if (!PickerPopup.IsOpen) return;
                Spectrum.Focus();
            });
        }

        private void PickerPopup_Closed(object? sender, EventArgs e)
        {
            // Returns if the popup has reopened by the time this runs.
            if (PickerPopup.IsOpen) return;
            // Reached with an active session only when something other than commit or cancel
            // closed the popup; an outside pointer-down since opening decides between applying and
            // discarding.
            if (session.IsActive)
            {
                if (outsidePointerPending) CommitSelection();
                else CancelSelection(false);
            }
            DetachInput();
            PickerButton.IsChecked = false;
            DropDownIcon.Symbol = Wpf.Ui.Controls.SymbolRegular.ChevronDown24;
            PickerButton.IsHitTestVisible = true;
            if (returnKeyboardFocus && IsLoaded && IsVisible) PickerButton.Focus();
        }

        private void Palette_Click(object sender, RoutedEventArgs e) => Preview((Color)((Button)sender).Tag);
        private void Details_ColorChanged(object sender, RoutedEventArgs e)
        {
            // Ignores echoes of SyncDetails, events bubbling from elements inside the editor, and
            // changes made while disabled or with no session.
            if (!ready || syncingDetails || e.OriginalSource != DetailsEditor || !IsEnabled || !session.IsActive) return;
            Preview(DetailsEditor.SelectedColor);
            e.Handled = true;
        }

        private void SyncNumbers()
        {
            syncingNumbers = true;
            try
            {
                // Opacity is shown as a percentage with one decimal: alpha 128 gives 128 * 100 /
                // 255 = 50.196, shown as "50.2".
                var color = session.IsActive ? session.Preview ?? Colors.Transparent : SelectedColor ?? Colors.Transparent;
                SetNumber(
                    OpacityInput,
                    (color.A * 100d / 255d).ToString("0.#", CultureInfo.CurrentCulture));
                SetNumber(RedInput, color.R.ToString(CultureInfo.CurrentCulture));
                SetNumber(GreenInput, color.G.ToString(CultureInfo.CurrentCulture));
                SetNumber(BlueInput, color.B.ToString(CultureInfo.CurrentCulture));
            }
            finally { syncingNumbers = false; }
        }

        private void SetNumber(TextBox input, string text)
        {
            // Keep the caret and in-progress draft owned by the user.  Formatted
            // spectrum/hex changes may arrive while this editor has focus.
            if (input == editingNumber) return;
            input.Text = text;
            input.ClearValue(BorderBrushProperty);
            input.ToolTip = null;
        }

        private void NumericInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Writes from SyncNumbers also raise this event and are dropped by the syncingNumbers
            // check.
            if (!ready || syncingNumbers || !session.IsActive) return;
            var input = (TextBox)sender;
            var isAlpha = (string)input.Tag == "A";
            var maximum = isAlpha ? 100d : 255d;
            // Only digits and a decimal point in the current culture are accepted; opacity may be
            // fractional from 0 to 100, while R, G and B must be whole numbers from 0 to 255.
            if (!double.TryParse(input.Text, NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out var value)
                || !double.IsFinite(value) || value < 0 || value > maximum
                || (!isAlpha && value != Math.Truncate(value)))
            {
                // Invalid text is marked and left in place; the preview keeps its last valid
                // color.
                input.BorderBrush = Brushes.Firebrick;
                input.ToolTip = string.Format(CultureInfo.CurrentCulture, Text("ColorPickerNumberInvalid", "Enter a number from 0 to {0}."), maximum);
                return;
            }

            input.ClearValue(BorderBrushProperty);
            input.ToolTip = null;
            // Any ColorChanged the editor raises in response reaches Preview and UpdateDisplay
            // while this box is still marked as being edited, so its text and caret stay as typed.
            editingNumber = input;
            try
            {
                switch ((string)input.Tag)
                {
                    case "A":
                        // Percent is turned back into alpha with rounding: 50 gives 127.5, which
                        // rounds to 128.
                        DetailsEditor.Color.A = Math.Round(value * 255 / 100d);
                        break;
                    case "R":
                        DetailsEditor.Color.RGB_R = value;
                        break;
                    case "G":
                        DetailsEditor.Color.RGB_G = value;
                        break;
                    case "B":
                        DetailsEditor.Color.RGB_B = value;
                        break;
                }
            }
            finally { editingNumber = null; }
        }

        private void NumericInput_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // On leaving, every box is rewritten from the current color: typed 50% comes back as
            // 50.2, and an invalid draft returns to the last valid value.
            SyncNumbers();
        }

        private void HexInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!ready || updatingHex || !session.IsActive) return;
            // Only valid hex changes the preview; invalid text shows the error while the previous
            // preview remains.
            var valid = ColorSelectionSession.TryParseHex(HexInput.Text, out var color);
            SetHexValid(valid);
            if (valid)
            {
                previewFromHex = true;
                try { Preview(color); }
                finally { previewFromHex = false; }
            }
        }

        private void HexInput_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Invalid text stays visible with its error; valid text is rewritten in the formatted
            // form of the current preview or value.
            if (!hexInputValid) return;
            updatingHex = true;
            try { HexInput.Text = ColorSelectionSession.Format(session.IsActive ? session.Preview : SelectedColor); }
            finally { updatingHex = false; }
        }

        private void SetHexValid(bool valid)
        {
            hexInputValid = valid;
            HexError.Visibility = valid ? Visibility.Collapsed : Visibility.Visible;
            // Falls back to gray if the theme border brush cannot be found.
            HexInput.BorderBrush = valid ? TryFindResource("AppBorderBrush") as Brush ?? Brushes.Gray : Brushes.Firebrick;
        }

        private void Popup_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape or F4 inside the popup discards the session and returns keyboard focus to the
            // button.
            if (e.Key == Key.Escape || e.Key == Key.F4)
            {
                CancelSelection(true);
                e.Handled = true;
            }
        }
    }
}
