/*
 * Window for browsing caption history held by the captionLogView control. Toolbar handlers toggle
 * translated and learn lines, copy or save the text from CaptionLogCopy(true), and delete one row
 * or the whole history after a yes/no dialog. Selection and item-update events from the view
 * recolour the toolbar buttons: pink when there is something to act on, gray otherwise. The view
 * is unregistered when the window unloads.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZalreLia.Contanst;

using ss = ZalreLia.Properties.Settings;
using ctl = ZalreLia.Controls;
using Wpf.Ui.Controls;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Microsoft.Win32;

namespace ZalreLia
{
    /// <summary>
    /// LogViewerWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class LogViewerWindow : FluentWindow
    {
        public LogViewerWindow()
        {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            Loaded += LogViewerWindow_Loaded;
            Unloaded += LogViewerWindow_Unloaded;
        }

        private void LogViewerWindow_Unloaded(object sender, RoutedEventArgs e)
        {
            captionLogView.Unregister();
        }

        private void LogViewerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // On each load every item that has translation or learn text starts with that line
            // hidden, so both toggle buttons begin from the same collapsed state.
            captionLogView.ItemHistory.Where(x => x.HasTranslateText).ToList().ForEach(x => x.VisibleTranslated = false);
            captionLogView.ItemHistory.Where(x => x.HasLearnText).ToList().ForEach(x => x.VisibleLearn = false);
        }

       

        private void buttonTranslated_Click(object sender, RoutedEventArgs e)
        {
            // The first item with translation text sets the direction for all items: if it is shown,
            // everything is hidden, otherwise everything is shown. With no such item FirstOrDefault
            // is null, the test is false and the show branch runs over nothing.
            if(captionLogView.ItemHistory.FirstOrDefault(x => x.HasTranslateText)?.VisibleTranslated ?? false){
                captionLogView.ItemHistory.Where(x => x.HasTranslateText).ToList().ForEach(x => x.VisibleTranslated = false);
            }
            else captionLogView.ItemHistory.Where(x => x.HasTranslateText).ToList().ForEach(x => x.VisibleTranslated = true);
        }

        private void buttonLearn_Click(object sender, RoutedEventArgs e)
        {
            // Same toggle as the translated button, applied to learn lines and keyed on the
            // VisibleLearn of the first item with learn text.
            if (captionLogView.ItemHistory.FirstOrDefault(x => x.HasLearnText)?.VisibleLearn ?? false)
            {
                captionLogView.ItemHistory.Where(x => x.HasLearnText).ToList().ForEach(x => x.VisibleLearn = false);
            }
            else captionLogView.ItemHistory.Where(x => x.HasLearnText).ToList().ForEach(x => x.VisibleLearn = true);
        }


        private void buttonAnnounce_Click(object sender, RoutedEventArgs e)
        {   
            // Opens the button's own context menu above it; the null-forgiving operator means the
            // button must define a ContextMenu or this throws.
            if (sender is System.Windows.Controls.Button button)
            {
                button.ContextMenu!.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
                button.ContextMenu!.PlacementTarget = button;
                button.ContextMenu.IsOpen = true;
            }
        }

        private void captionLogView_SelectingHistory(object sender, EventArgs e)
        {
            // Action buttons count as active when a row is selected or any history exists; saving
            // counts as active only when history is non-empty.
            changeButtonEnable(captionLogView.SelectedItem != null || captionLogView.ItemHistory.Any());
            changeButtonLogSave(captionLogView.ItemHistory.Count > 0);
        }

        private void buttonLogSave_Click(object sender, RoutedEventArgs e)
        {
            // Saving needs a selected row; without one the user gets the select-a-row message
            // instead.
            if (captionLogView.SelectedItem != null) {
                var dlg = new SaveFileDialog
                {
                    Filter = "Text file (*.txt)|*.txt"
                };
                var results = dlg.ShowDialog();
                if (results.HasValue && results.Value)
                {
                    var count = 0;
                    var saved = false;
                    // Writes UTF-8 without a byte-order mark, retrying up to three times until a
                    // write succeeds and the file exists.
                    do
                    {
                        try
                        {
                            File.WriteAllText(dlg.FileName,
                                captionLogView.CaptionLogCopy(true),
                                new UTF8Encoding(false)
                                );
                            saved = true;
                        }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    } while (++count < 3 && !(saved && File.Exists(dlg.FileName)));

                    // If no attempt succeeds, the text itself is shown in the error dialog, so the
                    // user can still take it.
                    if (!saved || !File.Exists(dlg.FileName))
                        ctl.CPanelAlertMsgWindow.ShowModalDialogNG(this,
                        captionLogView.CaptionLogCopy(true),
                        "ファイルを保存できませんでした"
                        );
                }
            }
            else
            {
                ctl.CPanelAlertMsgWindow.ShowModalDialogNG(this,
                    ss.Default.MsgCopyFromSelectedRow, ss.Default.StrCaptionLog);
            }
        }

        private void buttonCopy_Click(object sender, RoutedEventArgs rea)
        {
            if (captionLogView.SelectedItem != null)
            {
                // A failing clipboard write is attempted once more in the catch; the finally block
                // shows the three-second confirmation once either write succeeds.
                var copied = false;
                try
                {
                    ClipboardHelper.ThreadSetText(captionLogView.CaptionLogCopy(true));
                    copied = true;
                }
                catch (Exception fe)
                {
                    ClipboardHelper.ThreadSetText(captionLogView.CaptionLogCopy(true));
                    copied = true;
                }
                finally
                {
                    if (copied)
                    ctl.CPanelAlertMsgWindow.ShowModalDialogOK(
                        "COPY BUTTON: 行選択によるコピー",
                        "<<Copy>>\r\n\r\n" + "行がクリップボードにコピーされました。",
                        0, 3000
                        );
                }
            }
            else
            {
                ctl.CPanelAlertMsgWindow.ShowModalDialogNG(
                    "COPY BUTTON: 行選択によるコピー",
                    ss.Default.MsgCopyFromSelectedRow + "",
                    0,
                    3000
                    );
            }
        }

        private void buttonRemove_Click(object sender, RoutedEventArgs rea)
        {
            // While CPanelAlertMsgWindow reports a lock, the handler returns before opening any
            // confirmation dialog.
            if (ctl.CPanelAlertMsgWindow.IsThreadLocked)
                return;
            if (captionLogView.SelectedItem != null)
            {
                var result = ctl.CPanelAlertMsgWindow.ShowModalDialogYesNo("要確認", "行削除を実行しますか？");

                // The user's choice is read from the static Results property once the modal call
                // returns; the returned value is not used.
                var results = ctl.CPanelAlertMsgWindow.Results;

                if (results == MessageBoxResult.Yes)
                {
                    // Only the selected row is handed to CaptionLogUpdate; the recolour then
                    // checks selection alone, unlike the event handlers that also count remaining
                    // history.
                    captionLogView.CaptionLogUpdate(captionLogView.SelectedItem, true);
                    changeButtonEnable(captionLogView.SelectedItem != null);
                    changeButtonLogSave(captionLogView.ItemHistory.Count > 0);
                }
            }
            else if (captionLogView.ItemHistory.Any())
            {
                // With no selection but some history, a yes here clears the entire ItemHistory
                // collection.
                var result = ctl.CPanelAlertMsgWindow.ShowModalDialogYesNo(ss.Default.StrCaptionLog, "全履歴を抹消しますか？");

                var results = ctl.CPanelAlertMsgWindow.Results;

                if (results == MessageBoxResult.Yes)
                {
                    captionLogView.ItemHistory.Clear();
                    changeButtonEnable(captionLogView.SelectedItem != null);
                    changeButtonLogSave(captionLogView.ItemHistory.Count > 0);
                }
            }
            else
            {
                ctl.CPanelAlertMsgWindow.ShowModalDialogOK("要確認", "抹消可能な行がありません(相手に見られてね)");
            }
        }

   
        private void captionLogView_ItemUpdate(object? sender, CaptionLogViewUpdateEventArg e)
        {
            changeButtonEnable(captionLogView.SelectedItem != null || captionLogView.ItemHistory.Any());
            changeButtonLogSave(captionLogView.ItemHistory.Count > 0);
        }

        /// <summary>
        /// Changes only the Background brush; this method never touches IsEnabled.
        /// </summary>
        private void changeButtonEnable(bool isLogValid)
        {
            if (isLogValid) { 
                buttonCopy.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x1D, 0x84));
                buttonRemove.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x1D, 0x84));
                buttonAnnounce.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x1D, 0x84));
                buttonSpeech.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x1D, 0x84));
            }
            else
            {
                buttonCopy.Background = Brushes.Gray;
                buttonRemove.Background = Brushes.Gray;
                buttonAnnounce.Background = Brushes.Gray;
                buttonSpeech.Background = Brushes.Gray;
            }
        }

        private void changeButtonLogSave(bool isLogValid)
        {
            if (isLogValid)
            {
                buttonLogSave.Background = new SolidColorBrush(Color.FromRgb(0xFF, 0x1D, 0x84));
            }
            else
            {
                buttonLogSave.Background = Brushes.Gray;
            }
        }
    }
}
