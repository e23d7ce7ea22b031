/*
 * Runs a popup that shows a meeting's share URL and password, copies them to the clipboard and
 * sends the remote-keyboard setting to the server. Every copy button goes through
 * TryCopyTextToClipboard, which marshals to the UI dispatcher and retries while the clipboard is
 * busy. The outcome is reported with a CAlertMsg owned by the primary board's dialog owner.
 * KeyboardClick checks the network and session on the UI thread, then posts the toggle state from
 * a background thread. The shared isHandling flag keeps DeactivatedHandle from hiding the popup
 * while a handler is working. The first constructor lowers the primary board, and BtnCloseHandle
 * restores it when the popup closes.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Threading;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.Services.Authentication;
using ZalreLia.UI.Shared;

namespace ZalreLia.Controls
{
    /// <summary>
    /// CShareBrowser.xaml の相互作用ロジック
    /// </summary>
    public partial class CShareBrowser : CPopupWindowBase, IDisposable
    {
        /// <summary>
        /// Marks that Dispose has already run, so repeated calls return early.
        /// </summary>
        private bool mIsDisposed = false;
        /// <summary>
        /// True while a button handler runs, or while close hides the popup. DeactivatedHandle only
        /// hides the popup when this is false.
        /// </summary>
        private bool isHandling;

        /// <summary>
        /// 画面を初期化
        /// </summary>
        /// <param name="window"></param>
        /// <param name="isTopmost"></param>
        public CShareBrowser(CWindowBase window, bool isTopmost) : base(window, isTopmost)
        {
            InitializeComponent();
            this.ShowInTaskbar = false;
            this.mIsDisposed = false;
            // Lowers the primary board so this popup is not covered by it. BtnCloseHandle restores
            // its topmost state.
            MainWindow.Instance?.LowerPrimaryBoardForDialog();
        }

        /// <summary>
        /// 画面を初期化
        /// </summary>
        /// <param name="window"></param>
        /// <param name="owner"></param>
        /// <param name="isTopmost"></param>
        public CShareBrowser(CWindowBase window, System.Windows.Window owner, bool isTopmost) : base(window, owner, isTopmost)
        {
            InitializeComponent();
            this.ShowInTaskbar = false;
            this.mIsDisposed = false;
            // With an explicit owner, the popup sizes and positions itself instead of lowering the
            // primary board.
            SetWindowSizeAndPosition();
        }

        /// <summary>
        /// リソースを解放する
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// リソースを解放する
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Locking makes the check and the set one step, so when several threads call Dispose
            // only the first gets past the flag.
            lock (this)
            {
                if (this.mIsDisposed) return;
                this.mIsDisposed = true;
            }
        }

        /// <summary>
        /// タイトルバー クリック時 画面を動かす
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging only starts on a left press while the cursor override is the arrow.
            if (e.ChangedButton == MouseButton.Left && Mouse.OverrideCursor.Equals(System.Windows.Input.Cursors.Arrow))
            {
                DragMove();
                // DragMove returns only once the button is released. A MouseLeftButtonUp is then
                // raised on this window for handlers waiting on that event.
                RaiseEvent(new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left)
                {
                    RoutedEvent = UIElement.MouseLeftButtonUpEvent,
                });
            }
        }

        // URLをコピーする
        private void CopyURLBtn_Click(object sender, RoutedEventArgs e)
        {
            // A clipboard failure alert can take focus, so isHandling stays true until the finally
            // block to stop the popup from hiding itself.
            isHandling = true;

            try
            {
                string shareUrl = URLBoxInput.Text;
                // An empty URL box does nothing: no copy is attempted and no alert is shown.
                if (string.IsNullOrEmpty(shareUrl) == false)
                {
                    // クリップボードにコピー
                    if (TryCopyTextToClipboard(shareUrl))
                    {
                        // If MainWindow.Instance is null, the owner passed here is null.
                        new CAlertMsg(MainWindow.Instance?.GetPrimaryBoardDialogOwner(), true)
                        {
                            txtMessage = { Text = Properties.Resources.URLCopiedToClipboard }
                        }.Show();
                    }
                    else
                    {
                        new CAlertMsg(MainWindow.Instance?.GetPrimaryBoardDialogOwner(), true)
                        {
                            txtMessage = { Text = Properties.Resources.ClipboardCopyFailed }
                        }.Show();
                    }
                }
            }
            finally
            {
                isHandling = false;
            }
        }

        // パスワードをコピーする
        private void CopyPWBtn_Click(object sender, RoutedEventArgs e)
        {
            isHandling = true;

            try
            {
                // パスワードをクリップボードにコピーする
                string shareUrl = PassBoxInput.Text;
                // Same flow as the URL copy, applied to the password box.
                if (string.IsNullOrEmpty(shareUrl) == false)
                {
                    // クリップボードにコピー
                    if (TryCopyTextToClipboard(shareUrl))
                    {
                        new CAlertMsg(MainWindow.Instance?.GetPrimaryBoardDialogOwner(), true)
                        {
                            txtMessage = { Text = Properties.Resources.URLCopiedToClipboard }
                        }.Show();
                    }
                    else
                    {
                        new CAlertMsg(MainWindow.Instance?.GetPrimaryBoardDialogOwner(), true)
                        {
                            txtMessage = { Text = Properties.Resources.ClipboardCopyFailed }
                        }.Show();
                    }
                }
            }
            finally
            {
                isHandling = false;
            }
        }

        /// <summary>
        /// クリップボードにテキストをコピー（リトライ付き）
        /// </summary>
        /// <param name="text"></param>
        /// <param name="retries"></param>
        /// <param name="delayMs"></param>
        /// <returns></returns>
        private static bool TryCopyTextToClipboard(string text, int retries = 5, int delayMs = 80)
        {
            // Callers check for empty text before calling, so this only guards direct calls.
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            Action copyAction = () =>
            {
                // The DataObject is built once and reused for every attempt.
                var data = new DataObject();
                data.SetData(DataFormats.UnicodeText, text);

                // With the defaults (5 tries, 80 ms), the clipboard is tried up to five times with
                // four 80 ms sleeps, at most 320 ms of waiting. A failure on the last try is
                // rethrown.
                for (int i = 0; i < retries; i++)
                {
                    try
                    {
                        Clipboard.SetDataObject(data, true);
                        break;
                    }
                    catch (System.Runtime.InteropServices.COMException)
                    {
                        if (i == retries - 1) throw;
                        // copyAction runs on the dispatcher thread, so these sleeps pause the UI
                        // while the clipboard is busy.
                        Thread.Sleep(delayMs);
                    }
                    catch (System.Runtime.InteropServices.ExternalException)
                    {
                        // COMException derives from ExternalException, so this clause catches the
                        // other external failures, with the same retry rule.
                        if (i == retries - 1) throw;
                        Thread.Sleep(delayMs);
                    }
                }
            };

            try
            {
                // Clipboard access needs the UI thread. Invoke is synchronous, so the return value
                // reflects whether the copy actually happened.
                if (Application.Current.Dispatcher.CheckAccess())
                {
                    copyAction();
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(copyAction);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including the final rethrow from the retry loop, is logged and
                // reported as false, so the caller shows the failure alert.
                ClsLog.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// 共有URLをコピーする
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnCopyHandle(object sender, RoutedEventArgs e)
        {
            isHandling = true;

            try
            {
                // URLの内容たクリップボードにコピーする
                string shareUrl = URLBoxInput.Text;
                string psw = PassBoxInput.Text;
                // The combined text is only built when both URL and password are present. The
                // result is the intro line, the URL, a blank line, then the password label, a
                // full-width colon and the password.
                if (!string.IsNullOrEmpty(shareUrl) && !string.IsNullOrEmpty(psw))
                {
                    string text = Properties.Resources.OpenYYProbeMeetingFromURL + Environment.NewLine
                        + shareUrl + Environment.NewLine
                        + Environment.NewLine + Properties.Resources.Password + "："
                        + psw;
                    // クリップボードにコピー
                    if (TryCopyTextToClipboard(text))
                    {
                        new CAlertMsg(MainWindow.Instance?.GetPrimaryBoardDialogOwner(), true)
                        {
                            txtMessage = { Text = Properties.Resources.URLCopiedToClipboard }
                        }.Show();
                    }
                    else
                    {
                        new CAlertMsg(MainWindow.Instance?.GetPrimaryBoardDialogOwner(), true)
                        {
                            txtMessage = { Text = Properties.Resources.ClipboardCopyFailed }
                        }.Show();
                    }
                }
            }
            finally
            {
                isHandling = false;
            }
        }

        /// <summary>
        /// キーボード使用設定を送信する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void KeyboardClick(object sender, RoutedEventArgs e)
        {
            // isHandling is set before the checks below show any popup, so the window is not
            // auto-hidden while they are on screen.
            this.isHandling = true;

            try
            {
                // ネットワーク再確認
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                    return;
                }

                // セッショントークン存在ない場合 強制的にログアウト
                if (!TokenEx.HasSessionToken())
                {
                    MainWindow.Instance.OpenAlertTimeout();
                    return;
                }

                // The toggle state is read here on the UI thread, because the worker thread below
                // cannot access the control.
                bool checkState = KeyboardEnable.IsChecked.Value;
                // Asynchronous call
                BackgroundThreadHelper.Start(new ThreadStart(() =>
                {
                    try
                    {
                        var headers = AuthenticatedRequestHeaders.Create(AppContext.User);
                        // The meeting id comes from the primary board, not from this popup, and
                        // the captured toggle value is sent as keyboard_flag.
                        Result<ShareUseKeyboard> httpResponse = MainWindow.Instance.ApiContext.ShareUseKeyboardVersion.PostWithHeaderCall(headers, "\"meeting_id\":\"{0}\",\"keyboard_flag\":\"{1}\"", MainWindow.Instance?.GetPrimaryBoardMeetingId(), checkState);

                        if (httpResponse.StatusCode == HttpStatusCode.OK)
                        {
                            ShareUseKeyboard shareUseKeyboard = httpResponse.Data;
                        }
                        else if (httpResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            // On a proxy-authentication reply, only the proxy message is shown and
                            // no error alert follows.
                            ZalreLia.UI.Shared.PopupHelper.ShowProxyAuthenticationRequiredMessage();
                            return;
                        }
                        else
                        {
                            // The worker thread cannot create WPF windows, so the error alert is
                            // built on the dispatcher thread.
                            Application.Current.Dispatcher.Invoke(new Action(() =>
                            {
                                new CAlertMsg(MainWindow.Instance?.GetPrimaryBoardDialogOwner(), true)
                                {
                                    msgLogo = { Glyph = "\ue73e" },
                                    txtMessage = { Text = httpResponse.Data.error_discription }
                                }.Show();
                            }));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures on the worker thread are only logged. The toggle keeps whatever
                        // state the user clicked.
                        ClsLog.Error(ex);
                    }
                }), null);
            }
            catch (Exception ex)
            {
                // Covers exceptions from the synchronous part: the checks and the thread start.
                ClsLog.Error(ex);
            }
            finally
            {
                this.isHandling = false;
            }
        }

        /// <summary>
        /// 閉じると終
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnCloseHandle(object sender, RoutedEventArgs e)
        {
            // Setting isHandling first stops the deactivation handler from hiding the window a
            // second time during close.
            this.isHandling = true;
            MainWindow.Instance?.RestorePrimaryBoardTopmostAfterDialog();
            // The popup is hidden rather than closed, so the same instance can be shown again.
            base.Hide();
            this.isHandling = false;
        }

        /// <summary>
        /// アクティブになれないとき、自分を非表示にする
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeactivatedHandle(object sender, EventArgs e)
        {
            // Hiding on deactivation dismisses the popup when the user clicks elsewhere, unless a
            // handler is working or the popup is already hidden.
            if (!this.isHandling && base.IsVisible)
            {
                base.Hide();
            }
        }
    }
}
