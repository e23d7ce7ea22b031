/*
 * Builds the caption settings page: it loads the saved panel appearance from AppContext.Settings
 * into the controls, then writes each user change back to the settings, saves them, and refreshes
 * the open caption panels or the primary transcription board. Font and voice lists are built on a
 * background thread and then filled on the dispatcher, with their own ready flags so that filling
 * them is not taken as a user choice. Most handlers do nothing until initCompleted is set.
 * Reception design, color coding, audio event recognition and emoji are enabled, hidden or forced
 * off depending on reception mode, battery saving, mixer mode or translation. Windows startup
 * registration is read and written asynchronously, and a request counter drops results that a
 * newer read or click has overtaken.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Globalization;
using Microsoft.Win32;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using ZalreLia.Services.Settings;
using ZalreLia.Features.TransparentConversation.Presentation;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.UI.Shared;
using ZalreLia.UI.Shared.Controls;

namespace ZalreLia
{
    /// <summary>
    /// UserControlSetting.xaml の相互作用ロジック
    /// </summary>
    /// 
    public partial class UserControlSetting : UserControl
    {
        /// <summary>
        /// Syncs the reception design row with the settings: it shows the row only when a design
        /// can be chosen and selects the effective design, with a flag raised so that
        /// ReceptionDesignSelection_SelectionChanged ignores this programmatic selection.
        /// </summary>
        private void UpdateReceptionDesignSelection()
        {
            if (ReceptionDesignSelection == null)
            {
                return;
            }

            updatingReceptionDesignSelection = true;
            try
            {
                ReceptionDesignSettingRow.Visibility = IsReceptionDesignSelectionAvailable
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                // The catalog is bound once, so later calls only move the selection.
                if (ReceptionDesignSelection.ItemsSource == null)
                {
                    ReceptionDesignSelection.ItemsSource = ReceptionDesignCatalog.All;
                }

                // The effective design is selected, while the handler below compares against and
                // stores Design.
                ReceptionDesignSelection.SelectedValue = AppContext.Settings.TransparentConversation.EffectiveDesign;
            }
            finally
            {
                // Cleared in finally so that one failing step does not leave the selection handler
                // muted for good.
                updatingReceptionDesignSelection = false;
            }
        }

        /// <summary>
        /// Saves a design the user picked and refreshes the primary board. It returns early during
        /// start-up, during UpdateReceptionDesignSelection, when the row is unavailable or hidden,
        /// when the selected item is not a ReceptionDesignDefinition, or when that Id is already
        /// stored, which avoids a save and a refresh that would change nothing.
        /// </summary>
        private void ReceptionDesignSelection_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!initCompleted
                || updatingReceptionDesignSelection
                || !IsReceptionDesignSelectionAvailable
                || ReceptionDesignSettingRow.Visibility != Visibility.Visible
                || ReceptionDesignSelection.SelectedItem is not ReceptionDesignDefinition selectedDesign
                || AppContext.Settings.TransparentConversation.Design == selectedDesign.Id)
            {
                return;
            }

            AppContext.Settings.TransparentConversation.Design = selectedDesign.Id;
            AppContext.SaveSettings();
            mainWindow?.RefreshPrimaryTranscriptionBoardUI();
        }

        /// <summary>
        /// Copies every saved panel setting into its control. It runs before initCompleted allows
        /// the handlers to write, so setting these values does not save anything back.
        /// </summary>
        private void UIOptionInit()
        {
            // The quiet-mode and taskbar texts are read from the resource manager into this
            // control's resources, and the hint is also copied straight into its text block.
            Resources["FullScreenQuietModeLabel"] = ZalreLia.Properties.Resources.ResourceManager.GetString("FullScreenQuietModeLabel");
            Resources["FullScreenQuietModeHint"] = ZalreLia.Properties.Resources.ResourceManager.GetString("FullScreenQuietModeHint");
            FullScreenQuietModeHintText.Text = (string)Resources["FullScreenQuietModeHint"];
            Resources["ShowTaskbarWhenMaximizedLabel"] = ZalreLia.Properties.Resources.ResourceManager.GetString("ShowTaskbarWhenMaximizedLabel");
            Resources["ShowTaskbarWhenMaximizedHint"] = ZalreLia.Properties.Resources.ResourceManager.GetString("ShowTaskbarWhenMaximizedHint");

            LoadBackgroundSettings(AppContext.Settings.StreammingPanelProperties);
            // ColorConverter expects strings such as "#FF000000". A stored color it cannot parse
            // throws, and the rest of this method is then skipped.
            this.ColorPicker.SelectedColor = (Color)ColorConverter.ConvertFromString(AppContext.Settings.StreammingPanelProperties.BackgroundColor);
            // The stored opacity string is read as a double and rounded to an int, so "75.6" puts
            // the slider at 76 and the label reads "76%".
            Slider.Value = Convert.ToInt32(Convert.ToDouble(AppContext.Settings.StreammingPanelProperties.Opacity));
            OpacityValue.Text = Convert.ToInt32(Slider.Value).ToString() + "%";
            AllowHeader.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelProperties.AllowHeader);
            AllowUserName.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelProperties.AllowUserName);
            AllowSpliteLine.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelProperties.AllowSpliteLine);
            AllowMultiColor.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelProperties.AllowMultiColor);
            // Runs after AllowMultiColor is loaded, so in reception mode the loaded value is
            // overridden with false.
            UpdateColorCodingAvailability();

            if (Convert.ToBoolean(AppContext.Settings.StreammingPanelProperties.AllowBgDarkColor))
            {
                DarkColor.IsChecked = true;
            }
            else
            {
                LightColor.IsChecked = true;
            }

            HideEditingWindowMode.IsChecked = AppContext.Settings.StreammingPanelProperties.IsHideEditingWindowMode;
            // The checkbox shows the inverse of IsDisableEditColor: it is checked when edit color
            // is not disabled.
            DisableEditColor.IsChecked = !AppContext.Settings.StreammingPanelProperties.IsDisableEditColor;
            ShowTaskbarWhenMaximized.IsChecked = AppContext.Settings.StreammingPanelProperties.ShowTaskbarWhenMaximized;
            FullScreenQuietMode.IsChecked = AppContext.Settings.StreammingPanelProperties.FullScreenQuietMode;
            RemarkMarginSize.Value = Convert.ToInt32(AppContext.Settings.StreammingPanelProperties.RemarkMargin);
            TextFontSize.Value = Convert.ToInt32(AppContext.Settings.StreammingPanelProperties.FontSize);
            TextColorPicker.SelectedColor = (Color)ColorConverter.ConvertFromString(AppContext.Settings.StreammingPanelProperties.TextColor);
            NoneAllowOpacity.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelProperties.AllowOpacity);
            AllowStroke.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelProperties.AllowStroke);
            // Maps the two flags to the combo index: horizontal gives 0, vertical gives 1, and
            // vertical with manuscript paper gives 2. IsManuscriptPaper is only read when
            // IsVerticalText is true.
            CaptionOrientationSelection.SelectedIndex = AppContext.Settings.StreammingPanelProperties.IsVerticalText
                ? AppContext.Settings.StreammingPanelProperties.IsManuscriptPaper ? 2 : 1
                : 0;
            AllowRuby.IsChecked = AppContext.Settings.StreammingPanelProperties.AllowRuby;
            AllowTranslateRuby.IsChecked = AppContext.Settings.StreammingPanelProperties.AllowTranslateRuby;
            AllowWhiteBoard.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelProperties.AllowWhiteBoard);
            StrokeColorPicker.SelectedColor = (Color)ColorConverter.ConvertFromString(AppContext.Settings.StreammingPanelProperties.StrokeColor);

            TranslateTextFontSize.Value = Convert.ToInt32(AppContext.Settings.StreammingPanelProperties.TranslateFontSize);
            TranslateTextColorPicker.SelectedColor = (Color)ColorConverter.ConvertFromString(AppContext.Settings.StreammingPanelProperties.TranslateTextColor);
            NoneAllowTranslateOpacity.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelProperties.AllowTranslateOpacity);
            AllowTranslateStroke.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelProperties.AllowTranslateStroke);
            TranslateStrokeColorPicker.SelectedColor = (Color)ColorConverter.ConvertFromString(AppContext.Settings.StreammingPanelProperties.TranslateStrokeColor);

            //絵文字
            AllowEmoji.IsChecked = Convert.ToBoolean(AppContext.Settings.StreammingPanelProperties.AllowEmoji);
            BatterySaveModeToggle.IsChecked = AppContext.Settings.RecordingSetting.IsBatterySaveMode;
            // Fire-and-forget: the toggle is set later, once the registration state has been read.
            _ = RefreshWindowsStartupToggleAsync();

            this.ColorPicker.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0x00));
            TextColorPicker.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0x00));
            StrokeColorPicker.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0x00));
            TranslateStrokeColorPicker.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0x00));
            TranslateTextColorPicker.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x00, 0x00));

            // Fonts and voices are listed only when the combos are still empty, so calling this
            // method again does not add entries twice. Each list is filled asynchronously and may
            // finish after this method has returned.
            if (FontsSelection.Items.Count == 0)
            {
                FontsSelection.Items.Clear();
                _ = PopulateFontsAsync();
            }
            if (TranslateFontsSelection.Items.Count == 0)
            {
                TranslateFontsSelection.Items.Clear();
                _ = PopulateTranslateFontsAsync();
            }

            if (SynthVoice.Items.Count == 0)
            {
                SynthVoice.Items.Clear();
                _ = PopulateVoicesAsync();
            }
            InitSynthVoiceSpeedCombo();
        }

        /// <summary>
        /// Fills the speech rate combo once with five fixed SSML rate keywords and selects the
        /// saved rate.
        /// </summary>
        private void InitSynthVoiceSpeedCombo()
        {
            if (SynthVoiceSpeed.Items.Count != 0)
            {
                return;
            }

            SynthVoiceSpeed.Items.Clear();

            var options = new List<VoiceSpeedOption>
            {
                new(ZalreLia.Properties.Resources.VerySlow, "x-slow"),
                new(ZalreLia.Properties.Resources.Slow, "slow"),
                new(ZalreLia.Properties.Resources.Normal, DefaultSsmlRate),
                new(ZalreLia.Properties.Resources.Fast, "fast"),
                new(ZalreLia.Properties.Resources.VeryFast, "x-fast"),
            };

            // Items are VoiceSpeedOption objects, so this path makes SelectedValue the rate string
            // rather than the display label.
            SynthVoiceSpeed.SelectedValuePath = nameof(VoiceSpeedOption.SsmlRate);
            foreach (var option in options)
            {
                SynthVoiceSpeed.Items.Add(option);
            }

            // 保存値を復元（未設定・不正値はデフォルトへ寄せる）
            string v;
            // If reading the setting throws, the default rate is used.
            try
            {
                v = AppContext.Settings.StreammingPanelProperties.VoiceSpeed;
            }
            catch
            {
                v = DefaultSsmlRate;
            }

            // A stored value outside the five known keywords, such as "very-fast", falls back to
            // the default rate.
            if (!IsKnownSsmlRate(v))
            {
                v = DefaultSsmlRate;
            }
            SynthVoiceSpeed.SelectedValue = v;
        }

        /// <summary>
        /// Exact, case-sensitive comparison, so "Slow" is not accepted.
        /// </summary>
        private bool IsKnownSsmlRate(string rate) =>
            rate == "x-slow" || rate == "slow" || rate == DefaultSsmlRate || rate == "fast" || rate == "x-fast";

        /// <summary>
        /// Enumerates fonts on the thread pool and then adds the names on the dispatcher thread.
        /// </summary>
        private async Task PopulateFontsAsync()
        {
            var fonts = await Task.Run(() => GetFontFamiliesSafe());

            await Dispatcher.InvokeAsync(() =>
            {
                // The flag stays false while items are added and the saved font is selected, so
                // FontChanged does not save the list being filled as a user choice.
                initFontCompleted = false;
                foreach (var kv in fonts)
                {
                    FontsSelection.Items.Add(kv.Key);
                }

                // Only the names (the dictionary keys) go into the combo, in the sorted order
                // GetFontFamiliesSafe returns.
                FontsSelection.SelectedValue = Convert.ToString(AppContext.Settings.StreammingPanelProperties.Font);
                initFontCompleted = true;
            });
        }

        /// <summary>
        /// Same steps as PopulateFontsAsync for the translation font combo, guarded by
        /// initTranslateFontCompleted instead.
        /// </summary>
        private async Task PopulateTranslateFontsAsync()
        {
            var fonts = await Task.Run(() => GetFontFamiliesSafe());

            await Dispatcher.InvokeAsync(() =>
            {
                initTranslateFontCompleted = false;
                foreach (var kv in fonts)
                {
                    TranslateFontsSelection.Items.Add(kv.Key);
                }
                TranslateFontsSelection.SelectedValue = Convert.ToString(AppContext.Settings.StreammingPanelProperties.TranslateFont);
                initTranslateFontCompleted = true;
            });
        }

        /// <summary>
        /// Lists the installed System.Speech voices off the UI thread and then fills the voice
        /// combo.
        /// </summary>
        private async Task PopulateVoicesAsync()
        {
            var voiceNames = await Task.Run(() =>
            {
                var names = new List<string>();
                try
                {
                    using var ss = new System.Speech.Synthesis.SpeechSynthesizer();
                    foreach (var iv in ss.GetInstalledVoices())
                    {
                        // Each voice is read inside its own try, so one voice that throws is
                        // logged and skipped and the rest are still listed.
                        try
                        {
                            var info = iv.VoiceInfo;
                            if (info != null && !string.IsNullOrWhiteSpace(info.Name))
                            {
                                names.Add(info.Name);
                            }
                        }
                        catch (Exception ex)
                        {
                            ClsLog.Error(ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }

                // Duplicate names are removed and the rest sorted with the default string
                // comparison.
                return names.Distinct().OrderBy(x => x).ToList();
            });

            await Dispatcher.InvokeAsync(() =>
            {
                // Cleared again here because the items are added on the dispatcher, after the
                // emptiness check in UIOptionInit has already passed.
                SynthVoice.Items.Clear();
                foreach (var name in voiceNames)
                {
                    SynthVoice.Items.Add(name);
                }

                var current = Convert.ToString(AppContext.Settings.StreammingPanelProperties.Voice);
                // The saved voice is selected only if it is still installed. Otherwise the first
                // voice is selected, and with no voices nothing is selected.
                if (!string.IsNullOrWhiteSpace(current) && voiceNames.Contains(current))
                {
                    SynthVoice.SelectedValue = current;
                }
                else if (SynthVoice.Items.Count > 0)
                {
                    SynthVoice.SelectedIndex = 0;
                }
            });
        }

/// <summary>
/// Returns one entry per Win32 family name found among the installed typefaces, sorted ignoring
/// case. It skips blank and excluded names and keeps the first typeface seen for each name.
/// Example: if two typefaces both report "Arial", only the first is kept, while a typeface
/// reporting "Arial Black" gets its own entry. Every failure is logged and leads to skipping, so
/// the result can be partial or empty but the method does not throw.
/// </summary>
private SortedDictionary<string, FontFamily> GetFontFamiliesSafe()
{
    var culture = CultureInfo.CurrentCulture;
    var fallbackCulture = new CultureInfo("en-US");

    // Names in this set are never listed. The comparison ignores case.
    var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Bookshelf Symbol 7",
        "HoloLens MDL2 Assets",
        "Marlett",
        "MS Outlook",
        "MS Reference Specialty",
        "Segoe MDL2 Assets",
        "Symbol",
        "Webdings",
        "Wingdings",
        "Wingdings 2",
        "Wingdings 3",
        "MT Extra",
        "Segoe Fluent Icons",
        "Tera Special",
        "CHRISTINA"
    };

    // Names are compared ignoring case under the current culture, so "arial" and "Arial" count as
    // one family.
    var seenNames = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
    var dict = new Dictionary<string, FontFamily>(StringComparer.CurrentCultureIgnoreCase);

    try
    {
        foreach (var ff in Fonts.SystemFontFamilies)
        {
            ICollection<Typeface>? typefaces;
            try
            {
                // A family whose typefaces cannot be read is logged and skipped whole.
                typefaces = ff.GetTypefaces();
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                continue;
            }

            foreach (var tf in typefaces)
            {
                try
                {
                    // Typefaces without a glyph typeface cannot supply a Win32 name and are
                    // skipped.
                    if (!tf.TryGetGlyphTypeface(out var gt) || gt == null)
                    {
                        continue;
                    }

                    string? name = null;
                    // The name in the current culture is tried first. If it is missing or blank,
                    // the en-US name is used.
                    if (!gt.Win32FamilyNames.TryGetValue(culture, out name) || string.IsNullOrWhiteSpace(name))
                    {
                        gt.Win32FamilyNames.TryGetValue(fallbackCulture, out name);
                    }

                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    if (excluded.Contains(name))
                    {
                        continue;
                    }

                    // Add returns false for a name already seen, so a later typeface never
                    // replaces an earlier one.
                    if (!seenNames.Add(name))
                    {
                        continue;
                    }

                    try
                    {
                        // Builds the family from the font file URI and its Win32 name. If that
                        // throws, the enumerated family is stored under the name instead.
                        dict[name] = new FontFamily(gt.FontUri, name);
                    }
                    catch (Exception ex)
                    {
                        ClsLog.Error(ex);
                        dict[name] = ff;
                    }
                }
                catch (FileNotFoundException ex)
                {
                    ClsLog.Error(ex);
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
            }
        }
    }
    catch (Exception ex)
    {
        ClsLog.Error(ex);
    }

    // The result is re-sorted with the same case-insensitive comparer, so the combos list names
    // alphabetically.
    return new SortedDictionary<string, FontFamily>(dict, StringComparer.CurrentCultureIgnoreCase);
}

        private void ColorPickerChanged(object sender, RoutedPropertyChangedEventArgs<Color?> e)
        {
            if (initCompleted)
            {
                ChangeTrigger(true);
            }
        }

        /// <summary>
        /// Updates the percentage label with the rounded slider value, but only after start-up,
        /// because UIOptionInit sets the label itself.
        /// </summary>
        private void Opacity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (initCompleted)
            {
                OpacityValue.Text = Convert.ToInt32(Slider.Value).ToString() + "%";
                ChangeTrigger(true);
            }
        }

        private void AllowHeaderClick(object sender, RoutedEventArgs e)
        {
            if (initCompleted)
            {
                ChangeHeaderTrigger();
            }
        }

        /// <summary>
        /// Saves the header flag and refreshes the open panels. When mainWindow is null, the click
        /// changes the checkbox but nothing is saved.
        /// </summary>
        private void ChangeHeaderTrigger()
        {
            if (initCompleted)
            {
                bool allowHeader = AllowHeader.IsChecked ?? false;
                if (mainWindow != null)
                {
                    AppContext.Settings.StreammingPanelProperties.AllowHeader = allowHeader ? true : false;
                    AppContext.SaveSettings();
                    RefreshOpenedPanelUIs();
                }
            }
        }

        private void AllowUserNameClick(object sender, RoutedEventArgs e)
        {
            if (initCompleted)
            {
                ChangeTrigger(true);
            }
        }
        private void AllowSpliteLineClick(object sender, RoutedEventArgs e)
        {
            if (initCompleted)
            {
                ChangeTrigger(true);
            }
        }

        private void AllowEmojiClick(object sender, RoutedEventArgs e)
        {
            if (initCompleted)
            {
                ChangeEmojiTrigger();
            }
        }

        // When enabled, audio event recognition is forced off; disabling Battery Save
        // makes it selectable again.
        private void BatterySaveModeToggleClick(object sender, RoutedEventArgs e)
        {
            if (!initCompleted)
            {
                return;
            }

            AppContext.Settings.RecordingSetting.IsBatterySaveMode = BatterySaveModeToggle.IsChecked ?? false;
            if (AppContext.Settings.RecordingSetting.IsBatterySaveMode)
            {
                AppContext.Settings.RecordingSetting.IsAudioEventRecognitionEnabled = false;
            }

            // Called before saving, so the toggle is unchecked and disabled to match the
            // forced-off setting before the panels are refreshed.
            UpdateAudioEventRecognitionAvailability();
            AppContext.SaveSettings();
            MainWindow.Instance?.RefreshPrimaryBoardAudioEventRecognition();
        }

        /// <summary>
        /// Disables and unchecks the audio event recognition toggle while battery saving is on. If
        /// Settings or RecordingSetting is null, the toggle stays enabled.
        /// </summary>
        private void UpdateAudioEventRecognitionAvailability()
        {
            bool forcedOff = AppContext.Settings?.RecordingSetting?.IsBatterySaveMode ?? false;
            AudioEventRecognitionToggle.IsEnabled = !forcedOff;
            if (forcedOff)
            {
                AudioEventRecognitionToggle.IsChecked = false;
            }
        }

        /// <summary>
        /// Each read takes a new version number. The result is applied only if no newer read or
        /// click has taken a number since, so a slow read cannot overwrite a newer state.
        /// </summary>
        private async Task RefreshWindowsStartupToggleAsync()
        {
            int requestVersion = ++windowsStartupRequestVersion;
            bool enabled = await WindowsStartupRegistrationService.IsEnabledAsync();
            if (requestVersion == windowsStartupRequestVersion)
            {
                WindowsStartupToggle.IsChecked = enabled;
            }
        }

        /// <summary>
        /// Applies the user's startup choice. The toggle is disabled while the call runs so it
        /// cannot be clicked again midway.
        /// </summary>
        private async void WindowsStartupToggleClick(object sender, RoutedEventArgs e)
        {
            if (!initCompleted)
            {
                return;
            }

            // Bumping the counter drops any refresh still in progress, so its stale result cannot
            // undo this click.
            ++windowsStartupRequestVersion;
            bool enabled = WindowsStartupToggle.IsChecked ?? false;
            WindowsStartupToggle.IsEnabled = false;
            StartupRegistrationResult result;
            try
            {
                result = await WindowsStartupRegistrationService.TrySetEnabledAsync(enabled);
            }
            finally
            {
                // Re-enabled in finally so the toggle is not left disabled if the call throws.
                WindowsStartupToggle.IsEnabled = true;
            }

            if (result.Succeeded)
            {
                return;
            }

            ClsLog.Error("Windows startup setting could not be changed: " + result.ErrorMessage);
            // On failure the checkbox is reverted to its previous state with initCompleted
            // cleared, so handlers guarded by initCompleted treat the revert as not coming from
            // the user. The flag is restored to whatever it was before.
            bool previousInit = initCompleted;
            try
            {
                initCompleted = false;
                WindowsStartupToggle.IsChecked = !enabled;
            }
            finally
            {
                initCompleted = previousInit;
            }
            PopupHelper.ShowMessage(ZalreLia.Properties.Resources.WindowsStartupRegistrationFailed);
        }

        /// <summary>
        /// Saves the emoji flag and redraws each open panel with UpdateUI(false).
        /// </summary>
        private void ChangeEmojiTrigger()
        {
            if (initCompleted)
            {
                bool allowEmoji = AllowEmoji.IsChecked ?? false;
                // Emoji can only stay on in mixer mode or with translation enabled. Otherwise
                // false is saved even when the box is checked, so a checked box with translation
                // off and no mixer mode stores false.
                if (!IsMixerModeActive && !AppContext.Settings.RecordingSetting.IsTranslationEnable)
                {
                    allowEmoji = false;
                }
                AppContext.Settings.StreammingPanelProperties.AllowEmoji = allowEmoji ? true : false;
                AppContext.SaveSettings();
                // Without a main window, an empty list is used, so the flag is saved but no panel
                // is refreshed.
                foreach (var panel in mainWindow?.GetOpenedPanels() ?? new List<PanelStream>())
                {
                    panel?.UpdateUI(false);
                }
            }
        }

        /// <summary>
        /// Color coding is offered only outside reception mode.
        /// </summary>
        private bool IsColorCodingAvailable => !IsReceptionModeActive;

        /// <summary>
        /// Shows or collapses the color coding controls. In reception mode the row height drops
        /// from 44 to 0 so the empty row takes no space.
        /// </summary>
        private void UpdateColorCodingAvailability()
        {
            if (AllowMultiColor == null)
            {
                return;
            }

            bool isAvailable = IsColorCodingAvailable;
            Visibility visibility = isAvailable ? Visibility.Visible : Visibility.Collapsed;
            ColorCodingLabel.Visibility = visibility;
            ColorCodingToggleRow.Visibility = visibility;
            ColorCodingSettingsRow.Height = new GridLength(isAvailable ? 44 : 0);
            ColorCodingBackgroundLabel.Visibility = visibility;
            ColorCodingBackgroundOptions.Visibility = visibility;
            // When unavailable, the setting is also forced off in memory. This method does not
            // save it.
            if (!isAvailable)
            {
                AllowMultiColor.IsChecked = false;
                AppContext.Settings.StreammingPanelProperties.AllowMultiColor = false;
            }
        }

        private void TextColorPickerChanged(object sender, RoutedPropertyChangedEventArgs<Color?> e)
        {
            if (initCompleted)
            {
                ChangeTrigger(true);
            }
        }

        private void NoneAllowOpacityClick(object sender, RoutedEventArgs e)
        {
            if (initCompleted)
            {
                ChangeTrigger(true);
            }
        }

        /// <summary>
        /// Checks both font ready flags instead of initCompleted, so a change in either combo is
        /// ignored while either list is still being filled.
        /// </summary>
        private void FontChanged(object sender, SelectionChangedEventArgs e)
        {
            if (initFontCompleted && initTranslateFontCompleted)
            {
                ChangeTrigger(true);
            }
        }

        private void FontSizeChanged(object sender, EventArgs e)
        {
            if (initCompleted)
            {
                ChangeTrigger(true);
            }
        }

        /// <summary>
        /// Uses commonSettingsInitialized as its gate instead of initCompleted, and does nothing
        /// once _audioOptionsClosed is non-zero. The flag is read with Volatile.Read because it is
        /// an int field that may be written from another thread.
        /// </summary>
        private void RemarkMarginChanged(object sender, EventArgs e)
        {
            if (!commonSettingsInitialized || Volatile.Read(ref _audioOptionsClosed) != 0)
            {
                return;
            }

            // The box value is passed through ClampNumberBoxValue with 0, 256 and 5 before being
            // stored.
            AppContext.Settings.StreammingPanelProperties.RemarkMargin = ClampNumberBoxValue(RemarkMarginSize, 0, 256, 5);
            AppContext.SaveSettings();
            RefreshOpenedPanelUIs();
        }

        /// <summary>
        /// Pressing Enter in a font size box moves focus to the outline checkbox.
        /// </summary>
        private void FontSizeKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                AllowStroke.Focus();
            }
        }

        private void CaptionOrientationChanged(object sender, SelectionChangedEventArgs e)
        {
            if (initCompleted)
            {
                ChangeTrigger(true);
            }
        }

        /// <summary>
        /// Handles both ruby checkboxes. The clicked one updates its flag and copies that value
        /// into its matching preference field; a click from any other sender saves nothing.
        /// </summary>
        private void RubyDisplayClick(object sender, RoutedEventArgs e)
        {
            if (!commonSettingsInitialized || Volatile.Read(ref _audioOptionsClosed) != 0)
            {
                return;
            }

            var settings = AppContext.Settings.StreammingPanelProperties;
            if (sender == AllowRuby)
            {
                settings.AllowRuby = AllowRuby.IsChecked == true;
                settings.RubyPreference = settings.AllowRuby;
            }
            else if (sender == AllowTranslateRuby)
            {
                settings.AllowTranslateRuby = AllowTranslateRuby.IsChecked == true;
                settings.TranslateRubyPreference = settings.AllowTranslateRuby;
            }
            else
            {
                return;
            }

            AppContext.SaveSettings();
            RefreshOpenedPanelUIs();
        }

        private void AllowStrokeClick(object sender, RoutedEventArgs e)
        {
            if (initCompleted)
            {
                ChangeTrigger(true);
            }
        }

        private void AllowWhiteBoardClick(object sender, RoutedEventArgs e)
        {
            if (initCompleted)
            {
                ChangeTrigger(true);
            }
        }
    }
}
