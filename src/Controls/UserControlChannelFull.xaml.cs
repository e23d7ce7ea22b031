/*
 * Shows the signed-in user's ongoing meetings as a locally filtered, paged list, and starts or
 * joins meetings from it. GetDataAsync fetches the whole list in batches, normalises display
 * fields and hands it to SetMeetingPage, which caches it. Filter toggles, search text and page
 * buttons then call ApplyMeetingFilter, which re-slices that cache without another request. Each
 * load is tagged with a version from meetingLoad and with the user who started it, so a stale or
 * cross-account response is dropped. After each current load, and in the constructor when list
 * view is off, CheckDeeplink consumes a pending deep link and routes it through JoinMeeting, which
 * asks for a password, fetches participants or opens the panel directly.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZalreLia.Controls;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Threading;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Services.Authentication;
using ZalreLia.Services.Meetings;
using ZalreLia.Contanst;
using ZalreLia;
using ZalreLia.UI.Shared;
using ZalreLia.UI.Shared.Controls;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Windows.Media;

namespace ZalreLia.Controls
{
    /// <summary>
    /// UserControlChannelFull.xaml の相互作用ロジック
    /// </summary>
    /// 
    public partial class UserControlChannelFull : UserControl
    {
        public const string NameControl = "ItemChannel";
        public static readonly DependencyProperty FileThumbProperty =
            DependencyProperty.Register("FileThumb", typeof(PathGeometry), typeof(UserControlChannelFull));
        public PathGeometry FileThumb
        {
            get { return (PathGeometry)GetValue(FileThumbProperty); }
            set { SetValue(FileThumbProperty, value); }
        }
        /// <summary>
        /// Full, unfiltered meeting list from the last successful load; every filter and page
        /// change is cut from this copy.
        /// </summary>
        List<Models.MeetingsFullModel.Meeting> loadedMeetings = new List<Models.MeetingsFullModel.Meeting>();
        /// <summary>
        /// User the cache was loaded for; if AppContext.User is a different object,
        /// ApplyMeetingFilter empties the cache.
        /// </summary>
        UserInfo loadedMeetingUser;
        /// <summary>
        /// Versions overlapping loads and asks for a reload after unload; TryBegin, IsCurrent,
        /// Complete and ShouldReload are used only through GetDataAsync and the Loaded and Unloaded
        /// handlers.
        /// </summary>
        readonly ReloadablePageLoad meetingLoad = new ReloadablePageLoad();
        /// <summary>
        /// Stays null until Init or the first ApplyMeetingFilter creates it, which is why the
        /// search handler checks it first.
        /// </summary>
        Paging paging;
        /// <summary>
        /// User of the most recent request; the Loaded handler reloads only while that user is
        /// still signed in.
        /// </summary>
        UserInfo meetingRequestUser;
        MainWindow mainWindow;

        /// <summary>
        /// Page buttons go through the filter path so the page is cut from the filtered cache and
        /// does not trigger a fetch.
        /// </summary>
        void ShowMeetingPage(int pageNumber)
        {
            ApplyMeetingFilter(pageNumber:pageNumber);
        }

        /// <summary>
        /// Looks the key up for the current resource culture and returns the key itself when no
        /// entry exists, so a missing string shows its key instead of null.
        /// </summary>
        static string MeetingText(string key)
        {
            return ZalreLia.Properties.Resources.ResourceManager.GetString(key, ZalreLia.Properties.Resources.Culture) ?? key;
        }

        void InitializeMeetingFilter()
        {
            // Stored in this control's Resources so DynamicResource lookups such as the search box
            // placeholder resolve to localized text.
            Resources["OngoingMeetingsSearchPlaceholder"] = MeetingText("OngoingMeetingsSearchPlaceholder");
            Resources["HistoryHostBadge"] = MeetingText("HistoryHostBadge");
            OwnedMeetingsLabel.Text = MeetingText("OngoingMeetingsOwnedOnly");
            AutomationProperties.SetName(OwnedMeetingsOnly, OwnedMeetingsLabel.Text);
            ClearMeetingFilter.Content = MeetingText("HistoryClearFilters");
            ShowAllMeetings.Content = MeetingText("OngoingMeetingsShowAll");
            // A null user leaves the user-name slot empty, because string.Format renders a null
            // argument as an empty string.
            CurrentAccountText.Text = string.Format(MeetingText("OngoingMeetingsCurrentAccount"), AppContext.User?.UserName);
            CurrentAccountText.ToolTip = CurrentAccountText.Text;
            Reload.ToolTip = MeetingText("OngoingMeetingsRefresh");
            // Screen readers get the same text as the tooltip, because the button itself shows
            // only a glyph.
            AutomationProperties.SetName(Reload, Reload.ToolTip.ToString());
        }

        /// <summary>
        /// Filter changes use the default page 1, because the old page number may not exist in the
        /// new result.
        /// </summary>
        void HandleOwnedMeetingsFilter(object sender, RoutedEventArgs e)
        {
            ApplyMeetingFilter();
        }

        /// <summary>
        /// TextChanged can fire before paging exists, for example when list view is off; such early
        /// events are ignored.
        /// </summary>
        void HandleMeetingSearchChanged(object sender, TextChangedEventArgs e)
        {
            if (paging != null)
                ApplyMeetingFilter(true);
        }

        /// <summary>
        /// Also wired to the ShowAllMeetings button in the empty-state panel.
        /// </summary>
        void HandleClearMeetingFilter(object sender, RoutedEventArgs e)
        {
            OwnedMeetingsOnly.IsChecked = false;
            MeetingSearch.Clear();
            // Clearing the search raises TextChanged, which already re-applies the filter; this
            // explicit call covers a search box that was already empty, where no TextChanged
            // fires.
            ApplyMeetingFilter();
        }

        /// <summary>
        /// Entry point for freshly loaded data; pageNumber lets a reload stay on the page the user
        /// was viewing.
        /// </summary>
        void SetMeetingPage(List<Models.MeetingsFullModel.Meeting> meetings,
                                   bool showEmptyMessage = true, int pageNumber = 1)
        {
            // Copies the list, so later changes to the caller's list leave the cache alone; null
            // becomes an empty list.
            loadedMeetings = meetings?.ToList() ?? new List<Models.MeetingsFullModel.Meeting>();
            loadedMeetingUser = AppContext.User;
            ApplyMeetingFilter(showEmptyMessage, pageNumber);
        }

        /// <summary>
        /// Builds the visible page: owner filter, then search, then page maths, list binding, pager
        /// refresh, count text and empty-state panel.
        /// </summary>
        void ApplyMeetingFilter(bool showEmptyMessage = true, int pageNumber = 1)
        {
            var ownedOnly = OwnedMeetingsOnly.IsChecked == true;
            var user = AppContext.User;
            // Guards against showing one account's meetings after another signs in; the cleared
            // cache yields an empty page until the next load.
            if (!ReferenceEquals(loadedMeetingUser, user))
                loadedMeetings.Clear();

            // Without the owner filter, filtered is the cache list itself; the Skip/Take below
            // always builds a new list, so the cache is not bound directly.
            var filtered = ownedOnly
                ? loadedMeetings.Where(meeting => MeetingPresentation.IsOwnedBy(meeting?.user_code, user?.UserCode)).ToList()
                : loadedMeetings;

            // Search is a trimmed, case-insensitive substring match on meeting name or host name;
            // null meetings never match.
            var query = (MeetingSearch.Text ?? string.Empty).Trim();
            if (query.Length > 0)
                filtered = filtered.Where(meeting =>
                    meeting != null &&
                    ((meeting.name ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
                     (meeting.user_name ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();

            var hasFilter = ownedOnly || query.Length > 0;
            paging ??= new Paging(0, 10);
            paging.TotalData = filtered.Count;
            // Ceiling division with at least one page: with a Limit of 10, 23 meetings give (23 +
            // 9) / 10 = 3 pages and 0 meetings give 1.
            paging.TotalPage = Math.Max(1, (filtered.Count + paging.Limit - 1) / paging.Limit);
            paging.CallPage(pageNumber);

            // Offset comes from CallPage above; for example page 3 with Limit 10 takes items 20
            // onward, so it shows the last 3 of 23.
            var page = filtered.Skip(paging.Offset).Take(paging.Limit).ToList();
            MeetingsListBox.ItemsSource = page;
            // Both lists get the same page, because either may be visible depending on the
            // name-display setting.
            MeetingsListBoxWithoutName.ItemsSource = page;
            // First and last buttons are shown on every pass; only the previous and next buttons
            // are hidden, in RefreshNumberOfPages.
            firstSpecialPageNumber.Visibility = Visibility.Visible;
            lastSpecialPageNumber.Visibility = Visibility.Visible;
            RefreshNumberOfPages();
            MeetingsListBox.FindScrollViewer()?.ScrollToTop();
            MeetingsListBoxWithoutName.FindScrollViewer()?.ScrollToTop();

            MeetingCountText.Text = string.Format(MeetingText("OngoingMeetingsCount"), filtered.Count);
            // The empty panel appears only when the caller allows it and nothing matched.
            var showEmpty = showEmptyMessage && filtered.Count == 0;
            TxtEmptyData.Visibility = showEmpty ? Visibility.Visible : Visibility.Hidden;
            // Search wins over the owner filter when picking the empty message, so search text
            // plus the owner toggle gives the search-empty text.
            EmptyMeetingText.Text = query.Length > 0
                ? MeetingText("OngoingMeetingsSearchEmpty")
                : ownedOnly ? MeetingText("OngoingMeetingsOwnedEmpty") : Properties.Resources.NoOngoingMeetings;
            // The show-all button appears only when a filter caused the empty result; an empty
            // unfiltered list has nothing more to show.
            ShowAllMeetings.Visibility = hasFilter && showEmpty ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// Layout depends on the signed-in user's flags, so AppContext.User must be set before
        /// construction; pageNumber picks the first page requested.
        /// </summary>
        public UserControlChannelFull(MainWindow _mainWindow, int pageNumber = 1)
        {
            InitializeComponent();
            mainWindow = _mainWindow;
            InitializeMeetingFilter();
            // Unloading also clears the loading overlay, so the control does not come back still
            // showing a spinner.
            Unloaded += (_, _) =>
            {
                meetingLoad.Unload();
                SetListLoading(false);
            };
            // A reload flagged while the control was away runs on return, but only for the same
            // user, and on the last viewed page.
            Loaded += (_, _) =>
            {
                if (meetingLoad.ShouldReload && ReferenceEquals(meetingRequestUser, AppContext.User))
                    GetDataAsync(paging?.CurrentPage ?? 1);
            };
            // Users allowed limited-participant meetings get the second creation panel and
            // different wording on the normal button.
            if (AppContext.User.isLimitParticipant)
            {
                LimitParticipantGrid.Visibility = Visibility.Visible;
                newMettingText.Text = Properties.Resources.HostNewMeeting;
                NewMeetingChannelBtn.ToolTip = Properties.Resources.HostingNewMeetingDesc2;
            }
            else
            {
                LimitParticipantGrid.Visibility = Visibility.Collapsed;
                MeetingCreationDivider.Visibility = Visibility.Collapsed;
                // Zero width on the third column lets the first column take the whole row once the
                // limited panel is hidden.
                LimitedMeetingColumn.Width = new GridLength(0);
            }

            // When passwords are automatic, the toggle is forced on and locked so every new
            // meeting is created with a password.
            if (AppContext.User.isAutoPassword)
            {
                CreatePwNewMeeting.IsChecked = true;
                CreatePwNewMeeting.IsEnabled = false;
            }
            else
            {
                CreatePwNewMeeting.IsChecked = false;
                CreatePwNewMeeting.IsEnabled = true;
            }

            // In list view, isNameShow picks the list template with or without the host-name
            // column; both paths then start the first load.
            if (AppContext.User.isListView)
            {
                if (AppContext.User.isNameShow)
                {
                    MeetingListGrid.Visibility = Visibility.Visible;
                    MeetingsListBox.Visibility = Visibility.Visible;
                    MeetingsListBoxWithoutName.Visibility = Visibility.Collapsed;
                    Init(pageNumber);
                }
                else
                {
                    MeetingListGrid.Visibility = Visibility.Visible;
                    MeetingsListBox.Visibility = Visibility.Collapsed;
                    MeetingsListBoxWithoutName.Visibility = Visibility.Visible;
                    Init(pageNumber);
                }
            }
            else
            {
                // Without list view there is no list to load; only a pending deep link is
                // processed.
                NewMeetingChannelBtn.ToolTip = Properties.Resources.GroupIDMeetingOnlyDesc;
                MeetingListGrid.Visibility = Visibility.Collapsed;
                CheckDeeplink();
            }
        }

        /// <summary>
        /// Consumes a pending deep link once; it is called after each current list load and from
        /// the constructor when list view is off.
        /// </summary>
        private void CheckDeeplink()
        {
            string _groupCode;
            string _meetingID;

            // Only a non-empty group code is handled; when it is empty, nothing happens.
            if (DeepLinkInfo.GroupCode != "")
            {
                _groupCode = DeepLinkInfo.GroupCode;
                _meetingID = DeepLinkInfo.MeetingId;
                //URL情報を初期化
                DeepLinkInfo.GroupCode = "";
                // Both values are cleared before any request, so the same link is not processed
                // again on the next load.
                DeepLinkInfo.MeetingId = "";
                //認証されているグループとURLのグループが等しい場合は自動参加
                if (AppContext.User.GroupCode == _groupCode)
                {
                    // The server check runs on a background thread; UI work is marshalled back
                    // through the dispatcher, and any exception is only logged.
                    BackgroundThreadHelper.Start(() =>
                    {
                        try
                        {
                            var result = ChannelMeetingService.CheckDeepLink(_groupCode, _meetingID, mainWindow.ApiContext);
                            if (!result.IsSuccess)
                            {
                                Application.Current.Dispatcher.Invoke(() => MeetingCreationUi.ShowApiResult(result));
                                return;
                            }

                            var checkDeeplink = result.Value;
                            if (checkDeeplink != null)
                            {
                                // Deep-link joins always pass false for limited participants, so
                                // this path never fetches a participant list.
                                if (checkDeeplink.permission)
                                {
                                    JoinMeeting(checkDeeplink.user_code, checkDeeplink.id.ToString(), checkDeeplink.name, checkDeeplink.exists_password, false);
                                }
                                else
                                {
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        PopupHelper.ShowMessage(Properties.Resources.NotAllowedJoinMeeting);
                                    });

                                }
                            }
                        }

                        catch (Exception ex)
                        {
                            ClsLog.Error(ex);
                        }
                    });
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        PopupHelper.ShowMessage(Properties.Resources.GroupIDDoesNotMatch);
                    });
                }
            }
        }

        /// <summary>
        /// Blocks reloads and paging while a load is running and hides the count text, which would
        /// otherwise show the old total.
        /// </summary>
        void SetListLoading(bool loading)
        {
            ListLoading.IsLoading = loading;
            Reload.IsEnabled = !loading;
            Paging.IsEnabled = !loading;
            MeetingCountText.Visibility = loading ? Visibility.Hidden : Visibility.Visible;
        }

        /// <summary>
        /// Starts a fresh pager; TotalPage is set provisionally to the requested page until
        /// ApplyMeetingFilter recomputes it from the loaded data.
        /// </summary>
        private void Init(int pageNumber = 1)
        {
            paging = new Paging(0, 10);
            paging.TotalPage = pageNumber;
            GetDataAsync(pageNumber);
        }

        /// <summary>
        /// Loads all ongoing meetings for the current user, then shows the requested page; async
        /// void, so callers never wait for it and errors are handled here.
        /// </summary>
        private async void GetDataAsync(int pageNumber)
        {
            // Calls from other threads are re-run on the UI thread, because the method reads and
            // writes controls.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => GetDataAsync(pageNumber));
                return;
            }

            var user = AppContext.User;
            // Returns when there is no pager or user, or when meetingLoad refuses to start a new
            // load; in that last case its ShouldReload flag may trigger a later reload.
            if (paging == null || user == null || !meetingLoad.TryBegin(out var version))
                return;

            meetingRequestUser = user;
            var started = System.Diagnostics.Stopwatch.GetTimestamp();
            // A response is used only while its version is still current and the same user object
            // is signed in; it is checked after the await and again before follow-up work.
            bool IsCurrentRequest() => meetingLoad.IsCurrent(version) && ReferenceEquals(user, AppContext.User);
            try
            {
                // Set inside the try so every early return below still reaches the finally block,
                // which clears the overlay and completes the load.
                SetListLoading(true);
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                    return;
                }

                if (!TokenEx.HasSessionToken())
                {
                    mainWindow.OpenAlertTimeout();
                    return;
                }

                var api = mainWindow.ApiContext;
                // Requests go out in batches of 200 on the thread pool; each request is sent
                // through AuthenticationTokenCoordinator with this user, using a body template
                // filled with user code, group code, batch limit, offset and a created_by of "0".
                var loaded = await MeetingListBatchLoader.LoadAsync(
                    (limit, offset) => Task.Run(() => AuthenticationTokenCoordinator.ExecuteRequest(
                        user,
                        token => api.MeetingsFullVersion.PostWithHeaderCall(
                            AuthenticatedRequestHeaders.Create(user), "\"user_code\":\"{0}\",\"group_code\":\"{1}\",\"limit\":{2},\"offset\":{3},\"created_by\":\"{4}\"",
                            user.UserCode, user.GroupCode, limit, offset, "0"),
                        data => data.token)),
                    data => data.meeting_list,
                    meeting => meeting.id,
                    IsCurrentRequest,
                    "開催中の会議はありません。",
                    firstBatchSize: 200);
                // A null result or a superseded request is dropped without any message.
                if (loaded == null || !IsCurrentRequest())
                    return;

                var result = loaded;
                if (result.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    PopupHelper.ShowProxyAuthenticationRequiredMessage();
                    return;
                }

                if (result.StatusCode == HttpStatusCode.Unauthorized)
                {
                    PopupHelper.ShowMessage(Properties.Resources.AuthenticationFailed);
                    return;
                }

                // Fields are rewritten on the returned objects before caching, so filtering and
                // search later match the displayed text.
                if ((result.Success == true) && (result.StatusCode == HttpStatusCode.OK) && (result.Data != null))
                {
                    foreach (var meeting in result.Data)
                    {
                        // Replaces the delete_user marker in host names with localized text; a
                        // missing host name becomes empty.
                        meeting.user_name = meeting.user_name?.Replace("delete_user", Properties.Resources.DeleteUser) ?? "";
                        meeting.started_at = meeting.started_at.ToJapaneseDateFormat();
                        // Two fixed suffixes in meeting names are replaced with localized resource
                        // text.
                        meeting.name = (meeting.name ?? string.Empty)
                            .Replace("@YYデスクトップ字幕", Properties.Resources.ReplaceYYDesktopCaption)
                            .Replace("@YYレセプション", Properties.Resources.ReplaceYYDesktopReception);
                    }

                    // Keeps the requested page; ApplyMeetingFilter then computes the new page
                    // count from the loaded data.
                    SetMeetingPage(result.Data, pageNumber: pageNumber);
                    PerformanceDiagnostic.Record(PerformanceScreen.Meetings, PerformanceStage.DataReady, started);
                }
                else
                {
                    // Quotes are removed, then the server text is shown only when it is one of the
                    // known response messages; any other text gets the common message.
                    var message = result.Message ?? string.Empty;
                    message = message.Replace("\"", "");
                    PopupHelper.ShowMessage(MessageDefault.ResponseMessages.Contains(message) ? message : MessageDefault.CommonMessage);
                }

                // Runs after error responses too, as long as this request is still current.
                if (IsCurrentRequest())
                    CheckDeeplink();
            }
            catch (OperationCanceledException) when (!IsCurrentRequest()) { }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                if (IsCurrentRequest()) PopupHelper.ShowMessage(MessageDefault.CommonMessage);
            }
            finally
            {
                // The load is completed before the reload check, so a load requested during this
                // one can start now; it reloads the same page for the same user only while the
                // control is loaded.
                SetListLoading(false);
                meetingLoad.Complete();
                if (IsLoaded && meetingLoad.ShouldReload && ReferenceEquals(user, AppContext.User))
                    GetDataAsync(pageNumber);
            }
        }

        /// <summary>
        /// Reads a 3-by-5 table from paging: row 0 holds page labels, row 1 holds 1 for an enabled
        /// slot, and row 2 holds 0 for a visible slot.
        /// </summary>
        void RefreshNumberOfPages()
        {
            var number = paging.GetPageNumbers();

            // Each numbered button is enabled only where row 1 holds 1.
            firstPageNumber.IsEnabled = number[1, 0] == 1;
            secondPageNumber.IsEnabled = number[1, 1] == 1;
            thirdPageNumber.IsEnabled = number[1, 2] == 1;
            fourthPageNumber.IsEnabled = number[1, 3] == 1;
            fifthPageNumber.IsEnabled = number[1, 4] == 1;

            ((StackPanel)firstPageNumber.Parent).Visibility = number[2, 0] == 0 ? Visibility.Visible : Visibility.Collapsed;
            ((StackPanel)secondPageNumber.Parent).Visibility = number[2, 1] == 0 ? Visibility.Visible : Visibility.Collapsed;
            ((StackPanel)thirdPageNumber.Parent).Visibility = number[2, 2] == 0 ? Visibility.Visible : Visibility.Collapsed;
            ((StackPanel)fourthPageNumber.Parent).Visibility = number[2, 3] == 0 ? Visibility.Visible : Visibility.Collapsed;
            ((StackPanel)fifthPageNumber.Parent).Visibility = number[2, 4] == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Labels come from row 0; HandleClickPage later parses them back into a page number.
            firstPageNumber.Content = number[0, 0];
            secondPageNumber.Content = number[0, 1];
            thirdPageNumber.Content = number[0, 2];
            fourthPageNumber.Content = number[0, 3];
            fifthPageNumber.Content = number[0, 4];

            ((StackPanel)previousSpecialPageNumber.Parent).Visibility = Visibility.Visible;
            ((StackPanel)nextSpecialPageNumber.Parent).Visibility = Visibility.Visible;

            // If the second number slot is hidden, previous and next are collapsed; otherwise
            // previous is disabled when the first slot is disabled, or next is disabled on the
            // last page, never both.
            if (number[2, 1] == 1)
            {
                ((StackPanel)previousSpecialPageNumber.Parent).Visibility = Visibility.Collapsed;
                ((StackPanel)nextSpecialPageNumber.Parent).Visibility = Visibility.Collapsed;
            }
            else
            {
                previousSpecialPageNumber.IsEnabled = true;
                nextSpecialPageNumber.IsEnabled = true;
                if (number[1, 0] == 0)
                    previousSpecialPageNumber.IsEnabled = false;
                else if (paging.CurrentPage == paging.TotalPage)
                    nextSpecialPageNumber.IsEnabled = false;
            }
        }

        /// <summary>
        /// Routes by button name: names containing Special are the arrow buttons, and every other
        /// button jumps to the page in its label.
        /// </summary>
        void HandleClickPage(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            // Checking Special first matters, because firstPageNumber also contains first but must
            // jump by its label, not to page 1.
            if (button.Name.Contains("Special"))
            {
                if (button.Name.Contains("first"))
                    ShowMeetingPage(1);
                if (button.Name.Contains("previous"))
                    ShowMeetingPage(paging.CurrentPage - 1);
                if (button.Name.Contains("last"))
                    ShowMeetingPage(paging.TotalPage);
                if (button.Name.Contains("next"))
                    ShowMeetingPage(paging.CurrentPage + 1);
            }
            else
                ShowMeetingPage(button.Content.ToString().ToInt());
        }

        /// <summary>
        /// Only checks network and session when the password toggle is clicked; the toggle state
        /// itself is read later, when a meeting is created.
        /// </summary>
        void HandleClickCreatePwNewMeeting(object sender, RoutedEventArgs e)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                return;
            }

            if (!TokenEx.HasSessionToken())
            {
                mainWindow.OpenAlertTimeout();
                return;
            }
        }

        /// <summary>
        /// Rebinds the same list to the visible ListBox, which rebuilds its items and drops the
        /// current selection, so a repeated mouse-up selects nothing until an item is chosen again.
        /// </summary>
        private void ReloadListMeetings()
        {
            if (MeetingsListBox.Visibility == Visibility.Visible)
            {
                var value = (List<Models.MeetingsFullModel.Meeting>)MeetingsListBox.ItemsSource;
                MeetingsListBox.ItemsSource = null;
                MeetingsListBox.ItemsSource = value;
            }
            else
            {
                var value = (List<Models.MeetingsFullModel.Meeting>)MeetingsListBoxWithoutName.ItemsSource;
                MeetingsListBoxWithoutName.ItemsSource = null;
                MeetingsListBoxWithoutName.ItemsSource = value;
            }
        }

        private void BlankPage(bool IsShowMessage = true)
        {
            SetMeetingPage(new List<Models.MeetingsFullModel.Meeting>(), IsShowMessage);
        }

        /// <summary>
        /// A manual reload always returns to page 1.
        /// </summary>
        private void HandleReload(object sender, RoutedEventArgs e)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                return;
            }

            if (!TokenEx.HasSessionToken())
            {
                mainWindow.OpenAlertTimeout();
                return;
            }

            GetDataAsync(1);
        }

        /// <summary>
        /// Only acts in list view; reloads the current page and sets the main window Topmost,
        /// clearing it about 500 ms later on the UI thread.
        /// </summary>
        public void ReloadCurrentPage()
        {
            if (AppContext.User.isListView)
            {
                GetDataAsync(paging.CurrentPage);
                var window = mainWindow;
                window.Topmost = true;
                BackgroundThreadHelper.Start(() =>
                {
                    Thread.Sleep(500);
                    Application.Current.Dispatcher.Invoke(() => window.Topmost = false);
                });
            }
        }

        /// <summary>
        /// Attached to every list item through the item container style, so releasing the mouse on
        /// an item joins that meeting.
        /// </summary>
        private void ListBoxItem_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                return;
            }

            // Item clicks check the token through the API context, not the session-token check
            // used by the other buttons.
            if (!TokenEx.CheckToken(mainWindow.ApiContext))
            {
                mainWindow.OpenAlertTimeout();
                return;
            }

            Models.MeetingsFullModel.Meeting model;
            // Reads the selection of whichever list is visible, matching the template chosen in
            // the constructor.
            if (MeetingsListBox.Visibility == Visibility.Visible)
            {
                model = (Models.MeetingsFullModel.Meeting)MeetingsListBox.SelectedValue;
            }
            else
            {
                model = (Models.MeetingsFullModel.Meeting)MeetingsListBoxWithoutName.SelectedValue;
            }

            if (model == null)
                return;
            JoinMeeting(model.user_code, model.id.ToString(), model.name, model.exists_password, model.limit_participant);
        }

        private void ClickCreateNewMeetingChannel(object sender, RoutedEventArgs e)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                return;
            }

            if (!TokenEx.HasSessionToken())
            {
                mainWindow.OpenAlertTimeout();
                return;
            }

            // The button stays disabled while the creation request runs and is re-enabled in
            // finally, even if creation throws.
            NewMeetingChannelBtn.IsEnabled = false;
            try
            {
                // The password flag comes from the toggle, which the constructor forces on for
                // auto-password users.
                var result = ChannelMeetingService.CreateNewMeetingChannel(
                    mainWindow.ApiContext,
                    CreatePwNewMeeting.IsChecked == true);
                MeetingCreationUi.ShowResult(mainWindow, result);
            }
            finally
            {
                NewMeetingChannelBtn.IsEnabled = true;
            }
        }

        private void ClickLimitedNewMeeting(object sender, RoutedEventArgs e)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                return;
            }

            if (!TokenEx.HasSessionToken())
            {
                mainWindow.OpenAlertTimeout();
                return;
            }

            LimitedNewMeetingBtn.IsEnabled = false;
            // Opens the limited-participant creation dialog; the true argument is passed as shown.
            var cLimitedNewMeeting = new CLimitedNewMeeting(mainWindow, true);
            cLimitedNewMeeting.Show(true);
            LimitedNewMeetingBtn.IsEnabled = true;
        }

        /// <summary>
        /// Picks one of three join paths: a password prompt, a participant fetch for limited
        /// meetings, or opening the streaming panel directly; it can be called from a background
        /// thread, so UI work goes through the dispatcher.
        /// </summary>
        private void JoinMeeting(string create_user_code, string id, string name, bool exists_password, bool limit_participant)
        {
            ClsLog.Info(string.Format("JoinMeeting : ID:{0}", id));
            //パスワード付きかつ、自分の会議でない場合はパスワード入力を求める
            if ((MeetingPasswordService.Exists(mainWindow.ApiContext, id, AppContext.User.UserCode) | exists_password) && AppContext.User.UserCode != create_user_code)
            {
                // The non-short-circuit | always queries the server for a password, even when
                // exists_password is already true; the meeting's creator never gets a prompt.
                // Invoke returns at the lambda's first await, so the caller does not wait for the
                // dialog.
                Application.Current.Dispatcher.Invoke(async () =>
                {
                    // The callbacks are passed by position: two open the streaming panel and two
                    // close this meeting's transcription board; every one rebinds the list.
                    var cPasswordChecking = new CPasswordChecking(mainWindow.RootContentDialogHost, id,
                        (s, args) =>
                        {
                            mainWindow.OpenStreamingPanel(id, AppContext.User.UserCode, name, create_user_code, "", null);

                            //開始ボタン連打防止
                            ReloadListMeetings();
                        },
                        (s, args) =>
                        {
                            mainWindow.ClosePrimaryTranscriptionBoardIfMeeting(id);

                            //開始ボタン連打防止
                            ReloadListMeetings();
                        },
                        cancelTrigger: null,
                        (s, args) =>
                        {
                            mainWindow.OpenStreamingPanel(id, AppContext.User.UserCode, name, create_user_code, "", null);

                            //開始ボタン連打防止
                            ReloadListMeetings();
                        },
                        (s, args) =>
                        {
                            mainWindow.ClosePrimaryTranscriptionBoardIfMeeting(id);

                            //開始ボタン連打防止
                            ReloadListMeetings();
                        }
                        );
                    // Shown on the UI thread inside the dispatcher lambda.
                    await cPasswordChecking.ShowSettingAsync();
                });
            }
            else
            {
                if (limit_participant)
                {
                    // Participant lookup runs off the UI thread; any exception is only logged.
                    BackgroundThreadHelper.Start(() =>
                    {
                        try
                        {
                            Dictionary<string, string> headers = AuthenticatedRequestHeaders.Create(AppContext.User);

                            // These statuses are passed to GetWithHeaderCall along with the
                            // headers and the URI.
                            List<HttpStatusCode> errStatusCode = new List<HttpStatusCode> { HttpStatusCode.OK, HttpStatusCode.BadRequest, HttpStatusCode.Unauthorized };
                            // The meeting id is turned back into an integer for the participants
                            // URI.
                            var uri = MainWindow.Instance.ApiContext.GetParticipants.CreateHttpGetParamString("{0}", id.ToInt());
                            var httpResponse = MainWindow.Instance.ApiContext.GetParticipants.GetWithHeaderCall(headers, errStatusCode, uri);

                            if (httpResponse.StatusCode == HttpStatusCode.OK)
                            {
                                var limit_participants = new List<CLimitedNewMeeting.SearchedUser>();
                                httpResponse.Data.participants.ForEach(it =>
                                {
                                    CLimitedNewMeeting.SearchedUser participantData = new CLimitedNewMeeting.SearchedUser();
                                    // The host's entry gets a localized prefix, so it stands out
                                    // in the panel's participant list.
                                    if (it.role == "host")
                                    {
                                        participantData.Name = Properties.Resources.HostOutput + it.user_name;
                                    }
                                    else
                                    {
                                        participantData.Name = it.user_name;
                                    }
                                    participantData.Mail = it.email;
                                    participantData.Role = it.role;
                                    limit_participants.Add(participantData);
                                });
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    mainWindow.OpenStreamingPanel(id, AppContext.User.UserCode, name, create_user_code, "", limit_participants);
                                });
                            }
                            else if (httpResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                            {
                                PopupHelper.ShowProxyAuthenticationRequiredMessage();
                            }
                            else
                            {
                                // Parses the error description, removes one pair of surrounding
                                // quotes and makes sure the text begins with ※.
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    var errorMessage = JsonConvert.DeserializeObject<APIErrResponse>(httpResponse.Message).error_discription;
                                    if (errorMessage.StartsWith("\"") && errorMessage.EndsWith("\""))
                                    {
                                        errorMessage = errorMessage.Substring(1, errorMessage.Length - 2);
                                    }
                                    if (!errorMessage.StartsWith("※"))
                                    {
                                        errorMessage = "※" + errorMessage;
                                    }
                                    PopupHelper.ShowMessage(errorMessage);
                                });
                            }
                        }

                        catch (Exception ex)
                        {
                            ClsLog.Error(ex);
                        }
                    });
                }
                else
                {
                    // A meeting with no password and no participant limit opens the panel
                    // directly, with no participant list.
                    ClsLog.Info(string.Format("会議ID:[{0}] パネル画面を表示します。", id));
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        mainWindow.OpenStreamingPanel(id, AppContext.User.UserCode, name, create_user_code, "", null);
                    });
                }
            }
        }

    }
}
