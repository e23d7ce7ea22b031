/*
 * Lets the user edit the second caption window's translation options and text style, and applies
 * each change to the owning panel and saves it at once, with no OK step. The dialog is opened with
 * ShowSetting. Its Init fills every control from the panel's effective settings, or from the
 * global settings when there is no panel, and sets isInitialized only at the end, so selection and
 * text events raised while filling are ignored. After that, language and toggle events go through
 * ApplyRecordingOptions and font or size edits go through ApplyTextStyle. Both do nothing when
 * panel is null. The recognition language is only displayed, and it comes from the first window's
 * recording setting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZalreLia.Controls;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.UI.Panels;
using ZalreLia.UI.Shared.Controls;

namespace ZalreLia.Controls
{
    /// <summary>
    /// 2画面目の認識設定と表示スタイルを編集する。
    /// </summary>
    public partial class CRecordingSettingSecondary : CPopupWindowBase
    {
        /// <summary>
        /// Window whose secondary settings are read and written. It may be null, in which case the
        /// dialog shows the global settings and applies nothing.
        /// </summary>
        private readonly PanelStream panel;
        /// <summary>
        /// Stays false until Init has filled every control. The apply methods check it so that the
        /// events raised while filling do not write half-loaded values to the panel.
        /// </summary>
        private bool isInitialized;

        /// <summary>
        /// The base constructor gets no owner. Topmost is then forced to false, overriding the
        /// isTopmost value passed to the base.
        /// </summary>
        public CRecordingSettingSecondary(PanelStream panel, bool isTopmost)
            : base((CWindowBase)null, isTopmost)
        {
            this.panel = panel;
            InitializeComponent();
            Topmost = false;
            // Owner is only set once the panel is loaded, because WPF refuses an owner window that
            // has not been shown yet.
            if (panel?.IsLoaded == true) Owner = panel;
            if (panel != null)
            {
                // 親ウィンドウの中央付近に出す。
                Top = panel.Top + Math.Max(20, (panel.Height - Height) / 2);
                // Example: a panel 800 wide at Left 100 with this 420-wide dialog gives 100 +
                // max(20, 190) = 290. A panel only 400 wide gives (400 - 420) / 2 = -10, which is
                // raised to 20, so the dialog never starts left of the panel's edge plus 20.
                Left = panel.Left + Math.Max(20, (panel.Width - Width) / 2);
            }
        }

        /// <summary>
        /// Init runs before Show so the controls are already filled when the window appears. The
        /// window is modeless.
        /// </summary>
        public void ShowSetting()
        {
            Init();
            Show();
        }

        private void Init()
        {
            // The panel's effective values are preferred. Without a panel the global settings are
            // shown.
            var recording = panel?.GetEffectiveRecordingSetting() ?? AppContext.Settings.RecordingSetting;
            var style = panel?.GetEffectivePanelProperties() ?? AppContext.Settings.StreammingPanelProperties;

            RefreshRecognitionLanguages();

            // 翻訳先
            TranslateLangSelection.Items.Clear();
            // The "None" entry at index 0 shifts every language by one, so combo index =
            // TranslationLang + 1.
            TranslateLangSelection.Items.Add(Properties.Resources.None);
            foreach (LangEnumes lang in Enum.GetValues(typeof(LangEnumes)))
            {
                TranslateLangSelection.Items.Add(lang.GetLangName());
            }
            // Example: translation enabled with TranslationLang 2 selects index 3. When
            // translation is disabled, index 0 is selected whatever TranslationLang holds. The
            // mapping treats TranslationLang as a position in Enum.GetValues order.
            TranslateLangSelection.SelectedIndex = recording.IsTranslationEnable
                ? recording.TranslationLang + 1 : 0;
            OnlyTranslate.IsChecked = recording.IsOnlyTranslate;
            LanguageFlagVisible.IsChecked = recording.IsLanguageFlagVisible;

            // フォント候補
            var fonts = GetFontFamiliesSafe();
            // Both font lists get the same names, in the sorted order of the dictionary keys.
            FontsSelection.Items.Clear();
            TranslateFontsSelection.Items.Clear();
            foreach (var font in fonts)
            {
                FontsSelection.Items.Add(font.Key);
                TranslateFontsSelection.Items.Add(font.Key);
            }

            // If the panel has no font stored, the main panel's global font is selected instead.
            SelectFontItem(FontsSelection, style.Font, AppContext.Settings.StreammingPanelProperties.Font);
            SelectFontItem(TranslateFontsSelection, style.TranslateFont, AppContext.Settings.StreammingPanelProperties.TranslateFont);
            // The size is written with the invariant culture so that ParseFontSize reads it back
            // the same way.
            TextFontSize.Text = style.FontSize.ToString(CultureInfo.InvariantCulture);
            TranslateTextFontSize.Text = style.TranslateFontSize.ToString(CultureInfo.InvariantCulture);
            // Set last, so only changes made by the user from this point on reach the panel.
            isInitialized = true;
        }

        /// <summary>
        /// Shows the languages recognised by the first window's setting as the single item of a
        /// disabled combo box. It is internal so it can be called again when that setting changes.
        /// </summary>
        internal void RefreshRecognitionLanguages()
        {
            var languages = PanelStreamLanguageIndicator.RecognizedLanguages(
                AppContext.Settings.RecordingSetting, false);
            // The list is rebuilt only when its one item differs, which avoids clearing it on
            // every refresh.
            if (FixedLanguage.Items.Count != 1
                || !Equals(FixedLanguage.Items[0], languages))
            {
                FixedLanguage.Items.Clear();
                FixedLanguage.Items.Add(languages);
            }
            FixedLanguage.SelectedIndex = 0;
            FixedLanguage.IsEnabled = false;
        }

        private void RecordingSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyRecordingOptions();
        }

        private void RecordingToggleChanged(object sender, RoutedEventArgs e)
        {
            ApplyRecordingOptions();
        }

        /// <summary>
        /// Starts from the panel's current effective setting, overwrites only the fields this
        /// dialog controls, then applies the result and saves it immediately.
        /// </summary>
        private void ApplyRecordingOptions()
        {
            if (!isInitialized || panel == null) return;

            var recording = panel.GetEffectiveRecordingSetting().Clone();
            // 認識言語は1画面目の設定を使う。
            recording.Lang = AppContext.Settings.RecordingSetting.Lang;

            // Index 0 is "None". Any other index maps back by subtracting one, so index 3 gives
            // TranslationLang 2.
            if (TranslateLangSelection.SelectedIndex != 0)
            {
                recording.IsTranslationEnable = true;
                recording.TranslationLang = TranslateLangSelection.SelectedIndex - 1;
            }
            else
            {
                recording.IsTranslationEnable = false;
                // Turning translation off also resets the language to 0.
                recording.TranslationLang = 0;
            }
            recording.IsOnlyTranslate = OnlyTranslate.IsChecked ?? false;
            // If the toggles have no value, translate-only counts as off and the language flag as
            // visible.
            recording.IsLanguageFlagVisible = LanguageFlagVisible.IsChecked ?? true;

            panel.ApplySecondaryRecordingSetting(recording);
            panel.SaveSecondaryPanelSetting();
        }

        private void TextStyleSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyTextStyle();
        }

        private void TextStyleTextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyTextStyle();
        }

        /// <summary>
        /// Reads both sizes and both fonts every time, so a change to one field is applied together
        /// with the current values of the others.
        /// </summary>
        private void ApplyTextStyle()
        {
            if (!isInitialized || panel == null) return;

            var current = panel.GetEffectivePanelProperties();
            // Text that does not parse keeps the panel's current size instead of failing.
            int fontSize = ParseFontSize(TextFontSize.Text, current.FontSize);
            int translateFontSize = ParseFontSize(TranslateTextFontSize.Text, current.TranslateFontSize);
            var font = GetSelectedFontOrFallback(FontsSelection, current.Font, AppContext.Settings.StreammingPanelProperties.Font);
            var translateFont = GetSelectedFontOrFallback(TranslateFontsSelection, current.TranslateFont, AppContext.Settings.StreammingPanelProperties.TranslateFont);

            panel.ApplySecondaryTextStyleOverride(fontSize, font, translateFontSize, translateFont);
            panel.SaveSecondaryPanelSetting();
        }

        /// <summary>
        /// Examples: "300" gives 256, "0" or "-5" gives 1, and "" or "abc" gives the fallback.
        /// NumberStyles.Integer allows surrounding whitespace and a sign.
        /// </summary>
        private static int ParseFontSize(string value, int fallback)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
                ? Math.Clamp(result, 1, 256)
                : fallback;
        }

        private void ClickClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Lists the system fonts by their Win32 family name in the current culture, or in en-US
        /// when that is missing. Symbol and icon fonts and repeated names are skipped. A failure in
        /// one family or typeface is logged and skipped, so one broken font does not empty the
        /// list.
        /// </summary>
        private SortedDictionary<string, FontFamily> GetFontFamiliesSafe()
        {
            var currentCulture = CultureInfo.CurrentCulture;
            var fallbackCulture = new CultureInfo("en-US");
            var exclusionFamilies = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                // 記号・アイコン用のフォントは候補から除く。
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
                "CHRISTINA",
            };
            // Uses the same comparer as result, so the first typeface seen for a name wins and
            // later ones are skipped.
            var addedFamilies = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
            var result = new Dictionary<string, FontFamily>(StringComparer.CurrentCultureIgnoreCase);

            try
            {
                foreach (var fontFamily in Fonts.SystemFontFamilies)
                {
                    ICollection<Typeface> typefaces;
                    try
                    {
                        // A family whose typefaces cannot be read is logged and skipped as a
                        // whole.
                        typefaces = fontFamily.GetTypefaces();
                    }
                    catch (Exception ex)
                    {
                        ClsLog.Error(ex);
                        continue;
                    }
                    foreach (var typeface in typefaces)
                    {
                        try
                        {
                            // Typefaces without a glyph typeface have no family names to read, so
                            // they are skipped.
                            if (!typeface.TryGetGlyphTypeface(out var glyph) || glyph == null)
                            {
                                continue;
                            }
                            if (!glyph.Win32FamilyNames.TryGetValue(currentCulture, out string familyName) || string.IsNullOrWhiteSpace(familyName))
                            {
                                glyph.Win32FamilyNames.TryGetValue(fallbackCulture, out familyName);
                            }
                            if (string.IsNullOrWhiteSpace(familyName)) continue;
                            if (exclusionFamilies.Contains(familyName)) continue;
                            // Add returns false when the name is already listed, so only the first
                            // typeface seen for a name is kept.
                            if (!addedFamilies.Add(familyName)) continue;
                            try
                            {
                                var uri = glyph.FontUri;
                                // Builds the family from the font file's URI and its name. If that
                                // throws, the enumerated system family is stored under the name
                                // instead.
                                result[familyName] = new FontFamily(uri, familyName);
                            }
                            catch (Exception ex)
                            {
                                ClsLog.Error(ex);
                                result[familyName] = fontFamily;
                            }
                        }
                        catch (System.IO.FileNotFoundException ex)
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
            // Sorted by current culture, ignoring case. This order becomes the order of both font
            // combo boxes.
            return new SortedDictionary<string, FontFamily>(result, StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// A stored font that is not in the list, for example one no longer installed, is appended
        /// so it can still be shown and selected. Names match ignoring case. When both names are
        /// blank, the selection is left unchanged.
        /// </summary>
        private static void SelectFontItem(ComboBox comboBox, string fontName, string fallbackFontName)
        {
            string selectedFont = string.IsNullOrWhiteSpace(fontName) ? fallbackFontName : fontName;
            if (string.IsNullOrWhiteSpace(selectedFont)) return;
            if (!comboBox.Items.OfType<string>().Any(x => string.Equals(x, selectedFont, StringComparison.CurrentCultureIgnoreCase)))
            {
                comboBox.Items.Add(selectedFont);
            }
            comboBox.SelectedItem = comboBox.Items.OfType<string>()
                .FirstOrDefault(x => string.Equals(x, selectedFont, StringComparison.CurrentCultureIgnoreCase));
        }

        /// <summary>
        /// Fallback order: the combo box selection, then the panel's current font, then the main
        /// panel's global font.
        /// </summary>
        private static string GetSelectedFontOrFallback(ComboBox comboBox, string fallbackFontName, string mainFontName)
        {
            string selected = Convert.ToString(comboBox.SelectedItem);
            if (!string.IsNullOrWhiteSpace(selected)) return selected;
            if (!string.IsNullOrWhiteSpace(fallbackFontName)) return fallbackFontName;
            return mainFontName;
        }

        private void WindowDragHandle(object sender, MouseButtonEventArgs e)
        {
            // Dragging only starts while the left button is down, since DragMove requires a
            // pressed primary button.
            if (e.LeftButton == MouseButtonState.Pressed) DragMove();
        }
    }
}
