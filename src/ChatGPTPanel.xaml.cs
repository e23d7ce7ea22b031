/*
 * Shows the AI summary messages of the PanelStream's meeting in a topmost, draggable window that
 * can be resized but not maximized. The list binds to the stream's MeetingMessages. While
 * auto-scroll is on, the scroll handler follows new content; otherwise it keeps the reader's
 * distance from the bottom, and the header button switches between these modes. Search steps
 * through matches across items and within an item, and remembers the last hit between submits.
 * Export writes the messages whose RemarkType is 10 to a format chosen by the file extension, and
 * closing only hides the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Export;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.UI.Shared;

namespace ZalreLia
{
    public partial class ChatGPTPanel : CWindowBase, IDisposable
    {
        /// <summary>
        /// Set once by Dispose; ExportSummary also checks it.
        /// </summary>
        private bool mIsDisposed;
        public static ChatGPTPanel Instance => (ChatGPTPanel)GetInstance("ZalreLia.ChatGPTPanel");
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// AutoScroll decides whether growth scrolls to the end, and AutoScrollIconOn records the
        /// icon shown and drives the toggle button. The code always sets the two together.
        /// </summary>
        private bool AutoScroll = true;
        private bool AutoScrollIconOn = true;
        private PanelStream Ps;
        /// <summary>
        /// Last ScrollableHeight seen. A change means the content grew or shrank.
        /// </summary>
        private double oldScrollHeight = 0d;
        /// <summary>
        /// Distance from the bottom (ScrollableHeight minus VerticalOffset), taken at the last
        /// scroll that left the height unchanged.
        /// </summary>
        private double oldPosition = 0d;

        /// <summary>
        /// Search cursor: the item index and character offset of the last hit (-1 when there is
        /// none) and the keyword they belong to.
        /// </summary>
        private int _lastSearchIndex = -1;
        private int _lastContentOffset = -1;
        private string _lastSearchText = "";

        public ChatGPTPanel(PanelStream panelStream)
        {
            this.Ps = panelStream;
            InitializeComponent();
            this.mIsDisposed = false;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Repeat calls return at once under the lock, so the timer is stopped and disposed only
        /// once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (this)
            {
                if (mIsDisposed) return;
                mIsDisposed = true;
                if (timer != null)
                {
                    timer.Stop();
                    timer.Dispose();
                    timer = null;
                }
            }
        }

        /// <summary>
        /// Turns auto-scroll back on and clears the search box each time the panel is shown. The
        /// header joins the meeting name and the resource text with a full-width space.
        /// </summary>
        public void Init()
        {
            MeetingName.Text = Ps.MeetingName.Text + "　" + Properties.Resources.ExtractionofAISummary;
            Topmost = true;
            AutoScroll = true;
            AutoScrollIconOn = true;
            AutoScrollIcon.Source = new BitmapImage(new Uri("/Resources/Images/autoscroll-on.png", UriKind.Relative));
            SearchTextBox.Text = "";
            this.Show();
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            try
            {
                var scrollViewer = lvMessages.FindScrollViewer();
                if (scrollViewer is null) return;

                // When the height changes with auto-scroll off, the view moves back to the same
                // distance from the bottom. Example: ScrollableHeight 500 and offset 300 give
                // oldPosition 200; after growth to 800, the offset becomes 600. The first
                // measurement, when oldScrollHeight is 0, only records the height.
                if (oldScrollHeight != scrollViewer.ScrollableHeight)
                {
                    if (oldScrollHeight > 0 && AutoScroll == false)
                    {
                        scrollViewer.ScrollToVerticalOffset(scrollViewer.ScrollableHeight - oldPosition);
                    }
                    oldScrollHeight = scrollViewer.ScrollableHeight;
                }
                else
                {
                    oldPosition = scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset;
                }
                // With no change in extent, the event came from scrolling. Being exactly at the
                // bottom turns auto-scroll on, and any other position turns it off.
                if (e.ExtentHeightChange == 0)
                {
                    if (scrollViewer.VerticalOffset == scrollViewer.ScrollableHeight)
                    {
                        AutoScroll = true;
                        AutoScrollIcon.Source = new BitmapImage(new Uri("/Resources/Images/autoscroll-on.png", UriKind.Relative));
                        AutoScrollIconOn = true;
                    }
                    else
                    {
                        AutoScroll = false;
                        AutoScrollIcon.Source = new BitmapImage(new Uri("/Resources/Images/autoscroll-off.png", UriKind.Relative));
                        AutoScrollIconOn = false;
                    }
                }
                if (AutoScroll)
                {
                    // Only growth causes the jump to the end, so a plain scroll by the user is
                    // never undone.
                    if (e.ExtentHeightChange != 0)
                    {
                        scrollViewer.ScrollToVerticalOffset(scrollViewer.ExtentHeight);
                    }
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void CloseButton_ClickHandle(object sender, RoutedEventArgs e)
        {
            this.Hide();
        }

        private void SizeChanged_Handle(object sender, SizeChangedEventArgs e)
        {
            // When auto-scroll is on and at least one message has RemarkType 10, a resize selects
            // the last item and scrolls to the bottom.
            if (Ps.MeetingMessages.Where(x => x.RemarkType == AppConfig.REMARK_TYPE_CHATGPT).Count() > 0 && AutoScroll == true)
            {
                lvMessages.SelectedIndex = lvMessages.Items.Count - 1;
                lvMessages.FindScrollViewer()?.ScrollToBottom();
            }

            // Matching the grid's width lets the XAML character-ellipsis trimming shorten a long
            // meeting name.
            MeetingName.Width = MeetingNameGrid.ActualWidth;
        }


        private void Window_StateChanged(object sender, EventArgs e)
        {
            // A maximize is undone by going back to the normal state.
            if ((sender as ChatGPTPanel).WindowState == WindowState.Maximized)
            {
                (sender as ChatGPTPanel).WindowState = WindowState.Normal;
            }
        }

        private void AutoScrollButton_ClickHandle(object sender, RoutedEventArgs e)
        {
            var scrollViewer = lvMessages.FindScrollViewer();
            if (AutoScrollIconOn == false)
            {
                AutoScrollIcon.Source = new BitmapImage(new Uri("/Resources/Images/autoscroll-on.png", UriKind.Relative));
                AutoScroll = true;
                AutoScrollIconOn = true;
                scrollViewer?.ScrollToBottom();
            }
            else
            {
                AutoScrollIcon.Source = new BitmapImage(new Uri("/Resources/Images/autoscroll-off.png", UriKind.Relative));
                AutoScroll = false;
                AutoScrollIconOn = false;
                if (scrollViewer is not null)
                {
                    // Moves half a unit up, so the offset no longer equals ScrollableHeight. The
                    // ScrollChanged event that follows then keeps auto-scroll off instead of
                    // turning it back on.
                    scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - 0.5);
                }
            }
        }

        private async void ExportSummary(object sender, RoutedEventArgs e)
        {
            try
            {
                // The network, session and meeting are checked before the dialog opens. Any
                // exception is logged and not shown.
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                    return;
                }
                var api = Ps.mainWindow.ApiContext;
                var meetingId = Ps.MeetingId;
                var hasAuthenticatedSession = TokenEx.HasSessionToken();
                // Stops if the panel is disposed or the stream now holds a meeting other than the
                // one captured.
                if (mIsDisposed || meetingId != Ps.MeetingId) return;

                if (!hasAuthenticatedSession)
                {
                    Ps.mainWindow.OpenAlertTimeout();
                    return;
                }

                var exportTarget = Ps.MeetingMessages.Where(x => x.RemarkType == AppConfig.REMARK_TYPE_CHATGPT).ToList();
                // With nothing to export, it returns without a dialog.
                if (exportTarget.Count == 0) return;

                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = $"{Properties.Resources.SummaryResultOutput}_{DateTime.Now:yyyyMMddHHmmss}",
                    Filter = "CSV(*.csv)|*.csv|Text(*.txt)|*.txt|STR(*.srt)|*.srt|Excel(*.xlsx)|*.xlsx|Word(*.docx)|*.docx"
                };
                if (dlg.ShowDialog() != true) return;

                var filePath = dlg.FileName;
                var extension = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
                // The chosen name's extension, in lower case, picks the writer, so ".CSV" also
                // works. Any other extension shows a message and writes no file.
                Action<IReadOnlyList<SummaryExportEntry>, string>? write = extension switch
                {
                    ".csv" => SummaryExporter.WriteCsv,
                    ".txt" => SummaryExporter.WriteText,
                    ".srt" => SummaryExporter.WriteSrt,
                    ".xlsx" => SummaryExporter.WriteExcel,
                    ".docx" => SummaryExporter.WriteWord,
                    _ => null
                };
                if (write is null)
                {
                    await AppDialogService.ShowMessageAsync("未対応の拡張子です。", this);
                    return;
                }

                // Entries are copied into plain records on the UI thread, so the background writer
                // never reads the bound DisplayMessage objects.
                var entries = CaptureSummaryExportEntries(exportTarget);
                await Task.Run(() => write(entries, filePath));
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        private static List<SummaryExportEntry> CaptureSummaryExportEntries(
            IEnumerable<DisplayMessage> messages)
        {
            return messages.Select(item => new SummaryExportEntry(
                item.UserName,
                item.DateTime,
                item.GPTContent)).ToList();
        }

        private async void SearchTextBox_QuerySubmitted(
            object sender,
            AutoSuggestBoxQuerySubmittedEventArgs e)
        {
            string keyword = SearchTextBox.Text?.Trim();

            if (string.IsNullOrEmpty(keyword) || lvMessages.Items.Count == 0)
            {
                return;
            }

            // A new keyword starts again at the first item; the same keyword continues after the
            // last hit.
            if (keyword != _lastSearchText)
            {
                _lastSearchText = keyword;
                _lastSearchIndex = -1;
                _lastContentOffset = -1;
            }

            int totalItems = lvMessages.Items.Count;
            int startIndex = _lastSearchIndex < 0 ? 0 : _lastSearchIndex;

            for (int i = startIndex; i < totalItems; i++)
            {
                if (lvMessages.Items[i] is not DisplayMessage msg || msg.GPTContent == null)
                {
                    continue;
                }

                string gptContent = msg.GPTContent;
                int foundIndex;
                int searchOffset;

                // In the item of the last hit, the search resumes just after that hit. A hit at
                // offset 3 for "ab" makes the next search start at 5.
                if (i == _lastSearchIndex)
                {
                    searchOffset = _lastContentOffset + keyword.Length;
                }
                else
                {
                    searchOffset = 0;
                }

                foundIndex = gptContent.IndexOf(keyword, searchOffset, StringComparison.OrdinalIgnoreCase);

                if (foundIndex >= 0)
                {
                    _lastSearchIndex = i;
                    _lastContentOffset = foundIndex;

                    lvMessages.SelectedIndex = i;
                    lvMessages.ScrollIntoView(msg);

                    // Queued at Loaded priority, so it runs after ScrollIntoView has had a chance
                    // to create the item's container. If no container or TextBox is found, nothing
                    // is selected.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        var container = lvMessages.ItemContainerGenerator.ContainerFromIndex(i) as System.Windows.Controls.ListViewItem;
                        if (container is not null)
                        {
                            var textBox = container.GetChildOfType<System.Windows.Controls.TextBox>();
                            if (textBox is not null)
                            {
                                textBox.Focus();
                                textBox.Select(foundIndex, keyword.Length);
                            }
                        }
                    }), DispatcherPriority.Loaded);

                    return;
                }
                else
                {
                    // Clears the in-item offset once the item of the last hit has no further
                    // match.
                    _lastContentOffset = -1;
                }
            }

            // At the end the search wraps: the cursor is reset, so the next submit of the same
            // keyword starts again from the first item.
            _lastSearchIndex = -1;
            _lastContentOffset = -1;
            await AppDialogService.ShowMessageAsync(Properties.Resources.NoMatchingContentFound, this, Properties.Resources.OK);
        }
    }
}
