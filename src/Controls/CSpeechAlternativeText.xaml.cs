/*
 * Shows a popup, centred on a given window, where the user edits a script of alternative text with
 * one entry per line. On open it reads the saved script through MainWindow into the text box and
 * sets the enable switch from the recording settings. Typed or imported edits mark the content
 * dirty and turn the OK button green. Saving hands the non-empty lines to MainWindow, marks the
 * text active and clears the dirty flag. Deleting clears the active flag, resets MainWindow's copy
 * and removes the file, and closing first offers to save pending edits.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalreLia.Infrastructure.Logging;
using Wpf.Ui.Controls;
using System.Collections.Generic;
using ZalreLia.Contanst;
using ZalreLia.UI.Shared;

namespace ZalreLia.Controls;

public partial class CSpeechAlternativeText : CPopupWindowBase, IDisposable
{
    /// <summary>
    /// Read once per type from AppConfig; load, save, delete and the import dialog's starting
    /// folder all use this one path.
    /// </summary>
    private static string filePath = AppConfig.AltTextSpeechPath;
    private bool mIsDisposed;
    private readonly double PANEL_TOP_OFFSET = 40;
    /// <summary>
    /// Set by every edit and import, and cleared after a load, save or delete; ClickCancel asks
    /// about saving only while it is true.
    /// </summary>
    private bool isDirty;

    public CSpeechAlternativeText(CWindowBase window, bool isTopmost) : base(null, isTopmost)
    {
        InitializeComponent();

        ShowInTaskbar = false;

        mIsDisposed = false;
        double top = 0;
        double left = 0;
        double width = PopupWindowBorder.Width;
        double height = PopupWindowBorder.Height;
        if (window != null)
        {
            // The popup is centred vertically only when the window, minus the offset, is taller
            // than the popup. With the 480-high border, an 800-high window gives top = RealTop +
            // 400 - 240 = RealTop + 160, while a 500-high window (460 is not above 480) gives
            // RealTop + 40.
            if (window.ActualHeight - PANEL_TOP_OFFSET > PopupWindowBorder.Height)
                top = window.RealTop + window.ActualHeight / 2 - PopupWindowBorder.Height / 2;
            else
                top = window.RealTop + PANEL_TOP_OFFSET;
            left = window.RealLeft + window.ActualWidth / 2 - PopupWindowBorder.Width / 2;
        }
        SetWindowSizeAndPositionNoParent(top, left, width, height);
        // Owner is set only once the window is loaded; otherwise the popup stays unowned at the
        // computed position.
        if (window?.IsLoaded == true)
        {
            Owner = window;
        }

        // ClickCancel also calls Dispose before Close, so this second call finds the flag already
        // set and returns at once.
        Closed += (_, _) => 
        {
            Dispose();
        };
        AltTextEnable.IsChecked = AppContext.Settings.RecordingSetting.IsAltTextFeatureEnable;

        // Load existing search data from file
        try
        {
            if (File.Exists(filePath))
            {
                var existingLines = MainWindow.Instance?.LoadPrimaryBoardAlternativeText(filePath);
                // A null result from MainWindow becomes an empty box rather than an error.
                AlternativeDataBox.Text = string.Join(Environment.NewLine, existingLines ?? Array.Empty<string>());
                // Setting Text above fires AlternativeDataBox_TextChanged, which marks the content
                // dirty and enables OK, so these lines undo that for freshly loaded text.
                isDirty = false; // Reset dirty flag after loading
                GenerateSearchData.IsEnabled = false;
                GenerateSearchData.Foreground = System.Windows.Media.Brushes.Gray;
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    private void Dispose(bool disposing)
    {
        // The flag is checked and set under the lock, so only the first call gets past it, however
        // many times Dispose runs.
        lock (this)
        {
            if (mIsDisposed)
                return;
            mIsDisposed = true;
        }
    }

    #region ShowSetting
    public void ShowSetting()
    {
        Show();
    }
    #endregion

    private void AlternativeDataBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        isDirty = true;
        GenerateSearchData.IsEnabled = true;
        // Enabled OK is painted this green; every path that disables it paints it gray instead.
        GenerateSearchData.Foreground = (Brush)new BrushConverter().ConvertFromString("#2D957C");
    }

    /// <summary>
    /// Runs only after the user confirms. It clears the active flag and MainWindow's copy before
    /// deleting the file, so the text stops being used even if the delete throws.
    /// </summary>
    private async void HandleDelete(object sender, RoutedEventArgs e)
    {
        if (!await AppDialogService.ConfirmAsync(this, Properties.Resources.ConfirmDeleteAltText, Properties.Resources.Yes, Properties.Resources.No))
        {
            return;
        }

        try
        {
            // Turn off alt text active flag and reset the group of strings
            AppContext.Settings.RecordingSetting.IsAltTextActive = false;
            AppContext.SaveSettings();
            MainWindow.Instance?.ResetPrimaryBoardAlternativeText();

            // Delete file if exists
            if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            // Clear fires TextChanged, which marks the box dirty and enables OK, so the following
            // lines reset both.
            AlternativeDataBox.Clear();
            GenerateSearchData.IsEnabled = false;
            GenerateSearchData.Foreground = System.Windows.Media.Brushes.Gray;
            AlternativeDataBox.Focus();
            isDirty = false;
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }
    private async void ClickCancel(object sender, RoutedEventArgs e)
    {
        // If the user declines, the edits are dropped and the popup still closes.
        if (isDirty)
        {
            // If there are unsaved changes, ask user for confirmation
            if (await AppDialogService.ConfirmAsync(this, Properties.Resources.ConfirmSaveAfterEdit, Properties.Resources.Yes, Properties.Resources.No)
                && await TrySaveCreatedSearchDataAsync())
            {
                CPopupMsg msg = new(MainWindow.Instance?.GetPrimaryBoardDialogOwner(), this, true)
                {
                    txtHeader = { Text = Properties.Resources.AlternativeText },
                    txtMessage = { Text = Properties.Resources.AltTextCreated }
                };
                msg.ShowDialog();
            } 
        }

        Dispose();
        this.Close();
    }

    private async void HandleCreateSearchData(object sender, RoutedEventArgs e)
    {
        if (!await TrySaveCreatedSearchDataAsync())
            return;
        
        CPopupMsg msg = new(MainWindow.Instance?.GetPrimaryBoardDialogOwner(), this, true)
        {
            txtHeader = { Text = Properties.Resources.AlternativeText },
            txtMessage = { Text = Properties.Resources.AltTextCreated }
        };
        msg.ShowDialog();
        isDirty = false;
    }
    /// <summary>
    /// Folder choose button click handler. Allows selecting an existing search data text file
    /// and loads its contents into the text box.
    /// </summary>
    private void HandleFolderClick(object sender, RoutedEventArgs e)
    {
        try
        {
            using var dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.Title = "代替テキスト（台本）ファイルを選択";
            dlg.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            dlg.Multiselect = false;
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;

            // If an existing path is known, initialize to its folder
            if (!string.IsNullOrEmpty(filePath))
            {
                var dir = System.IO.Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    dlg.InitialDirectory = dir;
            }

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // Read selected file content
                string contents;
                try
                {
                    // Strict UTF-8 throws on bytes that are not valid UTF-8, and that exception
                    // sends the read to the Shift-JIS fallback below.
                    contents = File.ReadAllText(dlg.FileName, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true));
                }
                catch
                {
                    contents = File.ReadAllText(dlg.FileName, Encoding.GetEncoding("shift_jis"));
                }

                AlternativeDataBox.Text = contents; // TextChanged will set dirty flag & enable button
                isDirty = true;
                GenerateSearchData.IsEnabled = true;
                GenerateSearchData.Foreground = (Brush)new BrushConverter().ConvertFromString("#2D957C");
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    private void ClickAltTextEnable(object sender, RoutedEventArgs e)
    {
        AppContext.Settings.RecordingSetting.IsAltTextFeatureEnable = AltTextEnable.IsChecked.Value;
        AppContext.SaveSettings();
    }

    private async void SaveCreatedSearchData()
    {
        await TrySaveCreatedSearchDataAsync();
    }

    private async Task<bool> TrySaveCreatedSearchDataAsync()
    {
        try
        {
            // When there is no MainWindow or it reports failure, the method returns early, leaving
            // the dirty flag and the active setting unchanged.
            if (MainWindow.Instance == null || !await MainWindow.Instance.SavePrimaryBoardAlternativeTextAsync(ToLines(AlternativeDataBox.Text), filePath))
            {
                return false;
            }

            isDirty = false;
            GenerateSearchData.Focus();
            AppContext.Settings.RecordingSetting.IsAltTextActive = true;
            AppContext.SaveSettings();
            return true;
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            return false;
        }
    }

    private static IList<string> ToLines(string? text,
                                        bool keepEmptyLines = false,
                                        bool trimEachLine = false)
    {
        // Null or empty text gives an empty list, so saving an empty box hands over no lines.
        if (string.IsNullOrEmpty(text))
            return new List<string>();

        var result = new List<string>();
        using var sr = new StringReader(text);
        string? line;
        // With the defaults used by SaveCreatedSearchData, "a\r\n\r\n b" yields ["a", " b"]: the
        // blank line is dropped, and the leading space stays because trimming is off.
        while ((line = sr.ReadLine()) != null)   // reads \n, \r\n, or \r
        {
            if (trimEachLine) line = line.Trim();
            if (keepEmptyLines || !string.IsNullOrEmpty(line))
                result.Add(line);
        }
        return result;
    }
}
