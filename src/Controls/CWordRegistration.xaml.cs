/*
 * A non-modal window that adds a word to, or edits a word in, both the user dictionary file and
 * the total dictionary file. The constructor fills the form, in edit mode from the entry at
 * itemIndex, and shows the window. RegisterBtn_Click normalises and validates the text, loads both
 * files with LoadDictionary and merges the entry into each with UpdateDictionary. Only if neither
 * reports a duplicate does it sort, save and push the result to the given
 * UserControlDictionaryEdit and the main window. Part of speech goes through MainViewModel, which
 * is the DataContext.
 */
using System;
using System.Windows;
using System.Windows.Media;
using ZalreLia.Contanst;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.UI.Shared;


namespace ZalreLia.Controls
{
    /// <summary>
    /// CWordRegistration.xaml の相互作用ロジック
    /// </summary>
    public partial class CWordRegistration : CPopupWindowBase
    {
        private readonly MainViewModel _vm = new MainViewModel();

        private DictionaryGroupItem selectedDictionaryItem;

        private UserControlDictionaryEdit? _ucDictEdit;

        public CWordRegistration(UserControlDictionaryEdit ucDictEdit, Dictionary dictionary, int itemIndex) : base(MainWindow.Instance, false)
        {
            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.Manual;

            if (MainWindow.Instance != null && MainWindow.Instance.IsLoaded)
            {
                this.Owner = MainWindow.Instance;
            }
            DataContext = _vm; // bind PartOfSpeechIndex and Word

            parent = MainWindow.Instance!;
            _ucDictEdit = ucDictEdit;
            // The default font colour follows the caption panel's text brush only when the primary
            // board is initialized and that brush is a SolidColorBrush; otherwise it is white.
            if (MainWindow.Instance?.IsPrimaryTranscriptionBoardInitialized == true)
            {
                if (TryGetColor(AppContext.Settings.StreammingPanelProperties.TextBrush, out var applicationTextBrushColor))
                {
                    TextColorPicker.SelectedColor = applicationTextBrushColor;
                }
                else
                {
                    TextColorPicker.SelectedColor = Color.FromRgb(255, 255, 255);
                }
            }
            else
            {
                TextColorPicker.SelectedColor = Color.FromRgb(255, 255, 255);
            }

            // Reset to None first, so a new registration starts with no part of speech; edit mode
            // overrides it below.
            _vm.SelectedPartOfSpeech = Properties.Resources.None;

            // Edit mode needs both a dictionary and a non-negative index; otherwise the window
            // registers a new word.
            if (dictionary != null && itemIndex >= 0)
            {
                selectedDictionaryItem = dictionary.dictionaryGroup.dictionary[itemIndex];
                Word.Text = selectedDictionaryItem.word;
                Reading.Text = selectedDictionaryItem.reading;
                var idx = selectedDictionaryItem.partOfSpeech;
                // Goes through the view-model setter, which clamps an out-of-range stored index
                // into the list.
                _vm.SelectedPartOfSpeechIndex = idx;
                checkEnglish.IsChecked = selectedDictionaryItem.isEnglish;
                Color defaultTextColor = Color.FromRgb(255, 255, 255);
                // Uses the stored colour string, or white's string form when none is stored, and
                // falls back to white when the conversion does not yield a Color.
                TextColorPicker.SelectedColor = ColorConverter.ConvertFromString(selectedDictionaryItem.color ?? defaultTextColor.ToString()) is Color ? (Color)ColorConverter.ConvertFromString(selectedDictionaryItem.color ?? defaultTextColor.ToString()) : defaultTextColor;
                RegisterBtn.Content = Properties.Resources.Edit;
            }
            ShowSetting();
        }

        /// <summary>
        /// Null or any brush other than a SolidColorBrush returns false with a default Color.
        /// </summary>
        public static bool TryGetColor(Brush? brush, out Color color)
        {
            if (brush is SolidColorBrush solidColorBrush)
            {
                color = solidColorBrush.Color;
                return true;
            }
            color = default;
            return false;
        }

        public void ShowSetting()
        {
            MainWindow.Instance?.LowerPrimaryBoardForDialog();
            // Dispatcher.Invoke runs Show on the UI thread and waits for it to finish.
            Application.Current.Dispatcher.Invoke(() =>
            {
                this.Show();
            });
        }

        private void CloseImmediately(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// A load that fails for a missing file gives an empty Dictionary; any other failure is
        /// thrown to the caller. A missing group (created enabled) or item
        /// array is filled in. This lets UpdateDictionary search the array without null checks.
        /// </summary>
        private Dictionary LoadDictionary(string path)
        {
            Dictionary dict = new Dictionary();
            try
            {
                XmlManager.Load<Dictionary>(path, ref dict);
            }
            catch when (!System.IO.File.Exists(path))
            {
                dict = new Dictionary();
            }
            if (dict.dictionaryGroup == null)
            {
                dict.dictionaryGroup = new DictionaryGroup()
                {
                    enable = true
                };
            }
            if (dict.dictionaryGroup.dictionary == null)
            {
                dict.dictionaryGroup.dictionary = new DictionaryGroupItem[0];
            }

            return dict;

        }

        /// <summary>
        /// Merges one entry into dict and returns it. The word is matched by exact text, so a word
        /// differing in case or spacing becomes a new entry.
        /// </summary>
        private Dictionary UpdateDictionary(Dictionary dict, string word, string reading, bool priority, int partOfSpeechIndex, string color, bool isEnglish, out bool isDuplicateReading)
        {
            isDuplicateReading = false;
            // 既存データの修正であるか判定
            var matchWord = selectedDictionaryItem?.word ?? word;
            var updateIndex = Array.FindIndex(dict.dictionaryGroup.dictionary, a => a.word == matchWord);
            if (updateIndex < 0)
            {
                updateIndex = Array.FindIndex(dict.dictionaryGroup.dictionary, a => a.word == word);
            }

            if (updateIndex > -1)
            {
                var updateItem = dict.dictionaryGroup.dictionary[updateIndex];
                // After this chain and the assignments below, every field of the match equals the
                // new values. The chain only decides the duplicate flag, which is set when
                // word, reading, colour, part of speech and English flag all already match;
                // priority is not compared.
                if (updateItem.reading != reading)
                {
                    updateItem.reading = reading;
                }
                else if (updateItem.color != color)
                {
                    updateItem.color = color;
                }
                else if (updateItem.partOfSpeech != partOfSpeechIndex)
                {
                    updateItem.partOfSpeech = partOfSpeechIndex;
                }
                else if (updateItem.isEnglish != isEnglish)
                {
                    updateItem.isEnglish = isEnglish;
                }
                else
                {
                    isDuplicateReading = updateItem.word == word;
                }
                updateItem.word = word;
                updateItem.color = color;
                updateItem.priority = priority;
                updateItem.partOfSpeech = partOfSpeechIndex;
                updateItem.isEnglish = isEnglish;
            }
            else
            {
                var item = new DictionaryGroupItem()
                {
                    word = word,
                    reading = reading,
                    priority = priority,
                    partOfSpeech = partOfSpeechIndex,
                    enable = true,
                    color = color,
                    isEnglish = isEnglish
                };

                var items = dict.dictionaryGroup.dictionary;
                // Copies into an array one element longer. For example, three items become four,
                // with the new one at index 3.
                Array.Resize(ref items, items.Length + 1);
                items[items.Length - 1] = item;
                dict.dictionaryGroup.dictionary = items;
            }

            return dict;
        }

        private void RegisterBtn_Click(object sender, RoutedEventArgs e)
        {
            wordInvalid!.Visibility = System.Windows.Visibility.Collapsed;
            readingInvalid!.Visibility = System.Windows.Visibility.Collapsed;

            bool isEnglish = checkEnglish.IsChecked ?? false;
            // Blanks are stripped only for non-English entries, so an English phrase keeps the
            // spaces between its words.
            if (!isEnglish)
            { 
                Word.Text = DeleteBlank(Word.Text);
                Reading.Text = DeleteBlank(Reading.Text);
            }
            // For a word wrapped in square brackets with at least one character inside, such as
            // "[ab]", full-width symbols in the reading become ASCII. "[]" and plain words get
            // comma normalisation instead.
            if (Word.Text.StartsWith("[") && Word.Text.EndsWith("]") && Word.Text.Length > 2)
            {
                Reading.Text = CheckRegWordFullWidthReplace(Reading.Text);
            }
            else
            {
                Reading.Text = CheckWordFullWidthReplace(Reading.Text);
            }
            // Both empty-field markers are shown together before returning, and the normalised
            // text stays in the boxes.
            bool hasError = false;
            if (string.IsNullOrEmpty(Word.Text))
            {
                wordInvalid!.Visibility = System.Windows.Visibility.Visible;
                hasError = true;
            }

            if (string.IsNullOrEmpty(Reading.Text))
            {
                readingInvalid!.Visibility = System.Windows.Visibility.Visible;
                hasError = true;
            }

            if (hasError == true)
            {
                return;
            }

            string word = Word.Text;
            string reading = Reading.Text;
            int partOfSpeechIndex = _vm.SelectedPartOfSpeechIndex;

            // Any part of speech other than index 0 marks the entry as priority; for example,
            // index 2 gives true.
            bool priority = partOfSpeechIndex != 0;
            string color = (TextColorPicker.SelectedColor ?? Color.FromRgb(255, 255, 255)).ToString();

            Dictionary userDict;
            Dictionary totalDict;
            try
            {
                userDict = LoadDictionary(AppConfig.UserDictionaryPath);
                totalDict = LoadDictionary(AppConfig.TotalDictionaryPath);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                PopupHelper.ShowMessage(ex.Message);
                return;
            }

            // The same entry is merged into both files. A duplicate reported by either stops the
            // save of both, leaving the files unchanged.
            userDict = UpdateDictionary(userDict, word, reading, priority, partOfSpeechIndex, color, isEnglish, out var isDuplicateUserReading);
            totalDict = UpdateDictionary(totalDict, word, reading, priority, partOfSpeechIndex, color, isEnglish, out var isDuplicateTotalReading);

            if (isDuplicateUserReading || isDuplicateTotalReading)
            {
                PopupHelper.ShowMessage(string.Format(Properties.Resources.WordAlreadyRegistered, Word.Text));
                return;
            }

            // Sorting runs after the merge, since UpdateDictionary always appends new items at the
            // end.
            userDict.dictionaryGroup.dictionary = _ucDictEdit.SortDictionary(userDict.dictionaryGroup.dictionary);
            totalDict.dictionaryGroup.dictionary = _ucDictEdit.SortDictionary(totalDict.dictionaryGroup.dictionary);

            XmlManager.Save<Dictionary>(AppConfig.UserDictionaryPath, userDict);
            XmlManager.Save<Dictionary>(AppConfig.TotalDictionaryPath, totalDict);
            // The in-memory total dictionary, the edit control and the main board are refreshed to
            // match what was just saved.
            AppConfig.totalDictionary = totalDict;

            _ucDictEdit!.userDictionary = userDict;
            _ucDictEdit.DisplayDictionary(userDict);
            MainWindow.Instance?.ReloadPrimaryBoardDictionary();
            selectedDictionaryItem = null!;

            new CAlertMsg(MainWindow.Instance!, this, true)
            {
                msgLogo = { Glyph = "\uE73E" }, // Show a checkmark symbol in the icon
                txtMessage = { Text = Properties.Resources.WordRegistered }
            }.Show();

            // Word, reading and colour are cleared for the next entry; part of speech and the
            // English toggle keep their values.
            Word.Text = "";
            Reading.Text = "";
            TextColorPicker.SelectedColor = Color.FromRgb(255, 255, 255);

            Word.Focus();
        }

        /// <summary>
        /// Removes half-width spaces, full-width spaces, tabs and Environment.NewLine sequences;
        /// null or empty input is returned unchanged.
        /// </summary>
        private string DeleteBlank(string src)
        {
            string dest = src;
            try
            {
                if (string.IsNullOrEmpty(dest) == false)
                {
                    dest = dest.Replace(" ", "");
                    dest = dest.Replace("　", "");
                    dest = dest.Replace("\t", "");
                    dest = dest.Replace(Environment.NewLine, "");
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }

            return dest;
        }

        /// <summary>
        /// Turns ideographic and full-width commas into ASCII commas and drops one trailing comma,
        /// so "a、b、" becomes "a,b".
        /// </summary>
        private string CheckWordFullWidthReplace(string reading)
        {
            string dest = reading;
            try
            {
                dest = dest.Replace("、", ",");
                dest = dest.Replace("，", ",");
                if (dest.EndsWith(","))
                {
                    dest = dest.Substring(0, dest.Length - 1);
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }

            return dest;
        }

        /// <summary>
        /// Maps full-width brackets, parentheses, braces and the symbols ? + * . | to their ASCII
        /// forms; other text is untouched.
        /// </summary>
        private string CheckRegWordFullWidthReplace(string reading)
        {
            string dest = reading;
            try
            {
                dest = dest.Replace("［", "[");
                dest = dest.Replace("］", "]");
                dest = dest.Replace("（", "(");
                dest = dest.Replace("）", ")");
                dest = dest.Replace("？", "?");
                dest = dest.Replace("＋", "+");
                dest = dest.Replace("＊", "*");
                dest = dest.Replace("．", ".");
                dest = dest.Replace("｛", "{");
                dest = dest.Replace("｝", "}");
                dest = dest.Replace("｜", "|");
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }

            return dest;
        }

        private void BtnClose(object sender, System.Windows.RoutedEventArgs e)
        {
            this.Close();
        }

        private void ResetTextColorBtn_Click(object sender, RoutedEventArgs e)
        {
            // White is the same default used at registration when no colour is picked.
            TextColorPicker.SelectedColor = Color.FromRgb(255, 255, 255);
        }
    }
}
