/*
 * Shows the signed-in user's notifications, first from the store's cached snapshot and then from a
 * load that the reload button can force to refresh. A ReloadablePageLoad hands each load a
 * version, so results that arrive after unload or after a user change are dropped. A reload asked
 * for while a load is running is started again once that load finishes. Clicking an item opens its
 * http or https URL through a replaceable opener, marks the item read, and refreshes both the list
 * and the main window's count.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalreLia.Contanst;
using ZalreLia.Models;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Infrastructure.Threading;
using ZalreLia.UI.Shared;

namespace ZalreLia
{
    /// <summary>
    /// UserControlNotice.xaml の相互作用ロジック
    /// </summary>
    public partial class UserControlNotice : System.Windows.Controls.UserControl
    {
        private readonly MainWindow mainWindow;
        private readonly ReloadablePageLoad noticeLoad = new();
        /// <summary>
        /// Takes the user and a refresh flag. A true result means new data is ready to bind. The
        /// public constructor passes NotificationStore.GetOrRefreshAsync here.
        /// </summary>
        private readonly Func<UserInfo, bool, Task<bool>> loadNotifications;
        private readonly Action<Uri> openNotice;

        /// <summary>
        /// 通知画面を初期化する
        /// </summary>
        /// <param name="mainWindow">メインウィンドウへの参照</param>
        public UserControlNotice(MainWindow mainWindow)
            : this(mainWindow,
                (user, refresh) => NotificationStore.GetOrRefreshAsync(user, refresh, null))
        {
        }

        /// <summary>
        /// Lets the caller supply the loader and the URL opener. When openNotice is null, the URL
        /// is handed to the shell's default handler through Process.Start with UseShellExecute.
        /// </summary>
        internal UserControlNotice(MainWindow owner,
            Func<UserInfo, bool, Task<bool>> loader,
            Action<Uri>? openNotice = null)
        {
            InitializeComponent();
            mainWindow = owner;
            loadNotifications = loader;
            this.openNotice = openNotice ?? (uri =>
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = uri.AbsoluteUri,
                    UseShellExecute = true
                });
            });

            Loaded += (_, _) =>
            {
                // A fetch runs only when no snapshot is cached for the user or the tracker reports
                // a pending reload. Otherwise the cached list is shown as it is.
                if (!ShowSnapshot(AppContext.User) || noticeLoad.ShouldReload)
                    _ = LoadNoticesAsync();
            };
            Unloaded += (_, _) =>
            {
                // Clears the loading state so the reload button is enabled again when the control
                // next appears.
                noticeLoad.Unload();
                SetListLoading(false);
            };
        }

        /// <summary>
        /// Reassigns ItemsSource only when the reference differs, so the ListBox is not rebuilt for
        /// the same snapshot. Returns false when the store has nothing yet for this user.
        /// </summary>
        private bool ShowSnapshot(UserInfo user)
        {
            var snapshot = NotificationStore.GetSnapshot(user);
            if (!ReferenceEquals(NoticeListBox.ItemsSource, snapshot))
                NoticeListBox.ItemsSource = snapshot;
            return snapshot != null;
        }

        //通知文のクリック時処理
        private async void Notice_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement control || control.DataContext is not NotificationModel data)
                return;

            var user = AppContext.User;
            // Only absolute http or https URLs are opened. Relative, malformed or other-scheme
            // URLs, for example file:, show the common message instead.
            if (!Uri.TryCreate(data.Url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                PopupHelper.ShowMessage(MessageDefault.CommonMessage);
                return;
            }
            try
            {
                openNotice(uri);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                ClsLog.Error(ex);
                PopupHelper.ShowMessage(MessageDefault.CommonMessage);
                return;
            }

            // Items already read skip the store call. The result is true only when MarkReadAsync
            // reports a change.
            var changed = !data.IsReaded
                && await NotificationStore.MarkReadAsync(user, data.FileName);
            // The user was captured before the await. If another user signed in meanwhile, the old
            // user's change is not shown.
            if (changed && ReferenceEquals(user, AppContext.User))
            {
                if (IsLoaded) ShowSnapshot(user);
                mainWindow?.NotificationCount();
            }
        }

        private void SetListLoading(bool loading)
        {
            // The spinner shows only when nothing is bound yet. With a snapshot present, the old
            // list stays visible and only the reload button is disabled.
            NoticeLoading.IsLoading = loading && NoticeListBox.ItemsSource == null;
            Reload.IsEnabled = !loading;
        }

        private async Task LoadNoticesAsync(bool refresh = false)
        {
            // Returns early when the control is unloaded, no user is set, or the tracker refuses
            // to begin. The version it returns identifies this load for Current.
            if (!IsLoaded || AppContext.User == null || !noticeLoad.TryBegin(out var version))
                return;
            var user = AppContext.User;
            var started = Stopwatch.GetTimestamp();
            try
            {
                // The cached snapshot is bound before the await, so the spinner covers only an
                // empty list.
                ShowSnapshot(user);
                SetListLoading(true);
                // Results are applied only when the loader returns true and Current confirms the
                // same control state, load version and user.
                if (await loadNotifications(user, refresh) && Current(version, user))
                {
                    ShowSnapshot(user);
                    mainWindow?.NotificationCount();
                    PerformanceDiagnostic.Record(PerformanceScreen.Notices, PerformanceStage.DataReady, started);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, because callers discard this task.
                ClsLog.Error(ex);
            }
            finally
            {
                SetListLoading(false);
                noticeLoad.Complete();
                // After Complete, a reload that was requested during this load starts as a
                // non-refresh load, but only if the user has not changed.
                if (IsLoaded && noticeLoad.ShouldReload && ReferenceEquals(user, AppContext.User))
                    _ = LoadNoticesAsync();
            }
        }

        private async void HandleReload(object sender, RoutedEventArgs e)
        {
            // Passing true makes the loader refresh from its source instead of returning cached
            // data.
            await LoadNoticesAsync(true);
        }

        private bool Current(int version, UserInfo user)
            => IsLoaded && noticeLoad.IsCurrent(version) && ReferenceEquals(user, AppContext.User);
    }
}
