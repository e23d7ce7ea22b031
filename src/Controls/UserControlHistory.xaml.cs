/*
 * Shows the signed-in user's past meetings. GetDataAsync fetches them through a batch loader,
 * PrepareHistoryMeetings normalises each one, and SetHistoryMeetings caches them in loadedMeetings
 * along with their parsed start dates. Every view change (search text, date range, ownership
 * toggle, sort or page button) goes through ShowHistoryPage, which filters and sorts the cache in
 * memory, cuts out one page of ten and rebinds the list. Selected meeting ids stay in deleteList
 * across pages, are pruned on each render and are sent together by DeleteSelectedMeetingsAsync.
 * Work started for one user is dropped once AppContext.User changes (compared by reference), and
 * preview text is fetched one meeting at a time after a successful load.
 */
using MaterialDesignThemes.Wpf;
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Threading;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Authentication;
using ZalreLia.UI.Shared;
using ZalreLia.UI.Shared.Controls;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static ZalreLia.Controls.CPasswordChecking;
using System.Globalization;

namespace ZalreLia.Controls
{
    /// <summary>
    /// UserControlHistory.xaml の相互作用ロジック
    /// </summary>
    public partial class UserControlHistory : UserControl
    {
        public const string NameControl = "ItemHistory";
        /// <summary>
        /// Fixed page size. It is shown in the HistoryPageSize text and used as the paging limit,
        /// so 23 matches become 3 pages.
        /// </summary>
        private const int HistoryMeetingsPerPage = 10;


        /// <summary>
        /// Stays false until InitializeHistoryFilters finishes, and again while
        /// HandleClearHistoryFilters resets the controls. Without it, each SelectedIndex or Text
        /// assignment would re-render the list on its own.
        /// </summary>
        private bool historyFiltersReady;
        /// <summary>
        /// Set while ShowHistoryPage pushes is_delete_select values and rebinds the list. The
        /// checkbox handlers then ignore the Checked/Unchecked events that the rebinding raises.
        /// </summary>
        private bool isApplyingHistoryView;

        /// <summary>
        /// Null until Init runs. The filter and sort handlers return early while it is null.
        /// </summary>
        private Paging paging;

        /// <summary>
        /// The user the cached loadedMeetings belong to, compared by reference with
        /// AppContext.User. A mismatch means the cache, the dates and the selection all belong to
        /// someone else.
        /// </summary>
        private UserInfo loadedMeetingUser;
        MainWindow mainWindow;
        /// <summary>
        /// Parsed start date for each cached meeting, keyed by the meeting object. Filtering and
        /// sorting read it so they never depend on the display-formatted started_at text. A null
        /// value means the text could not be parsed.
        /// </summary>
        private readonly Dictionary<GetMeetingHistoryModel.Meeting, DateTime?> historyStartDates = new();

        /// <summary>
        /// Forwards a range pick from the date picker into the common filter path.
        /// </summary>
        private void HandleHistoryRangeSelected(object sender, EventArgs e)
        {
            HandleHistoryFilterChanged(sender, new RoutedEventArgs());
        }

        /// <summary>
        /// Passes the set of distinct local calendar days that have meetings to the exact-date
        /// picker. Meetings whose start time did not parse are skipped.
        /// </summary>
        private void UpdateHistoryMeetingDates()
        {
            HistoryExactDate.MeetingDates = historyStartDates.Values
                .Where(startDate => startDate.HasValue)
                .Select(startDate => startDate!.Value.Date)
                .ToHashSet();
        }

        /// <summary>
        /// Looks up a localized string in the current resource culture. If the key is missing, the
        /// key itself is returned, so a missing resource shows its name instead of throwing.
        /// </summary>
        private static string HistoryText(string key)
        {
            return Properties.Resources.ResourceManager.GetString(key, Properties.Resources.Culture) ?? key;
        }

        private void InitializeHistoryFilters()
        {
            // Each key is copied into this control's Resources so that the DynamicResource
            // references in the XAML resolve to the current culture's text.
            string[] keys =
            {
                "HistorySearchPlaceholder", "HistoryDateFilter", "HistoryDateAll",
                "HistoryDateToday", "HistoryDateLast7", "HistoryDateLast30",
                "HistoryDateMonth", "HistoryOwnedOnlyLabel", "HistoryClearFilters",
                "HistoryNewestFirst", "HistoryOldestFirst", "HistorySortLabel",
                "HistoryClearSelection", "HistoryDeleteSelected", "HistoryHostBadge",
                "HistorySpecificDate"
            };
            foreach (string key in keys)
            {
                Resources[key] = HistoryText(key);
            }

            // Both combo boxes start at index 0 (all dates, newest first). The ready flag is still
            // false, so any selection events raised here do not render a page.
            HistoryDateRange.SelectedIndex = 0;
            HistorySort.SelectedIndex = 0;
            HistoryPageSize.Text = string.Format(HistoryText("HistoryPageSize"), HistoryMeetingsPerPage);
            UpdateHistorySortHeader();
            UpdateHistoryMeetingDates();
            // Set last, after every control holds its initial value.
            historyFiltersReady = true;
        }

        /// <summary>
        /// Text of the sort button in the list header. It is a dependency property because the
        /// ListBox template binds to it through a RelativeSource lookup.
        /// </summary>
        public string HistorySortHeader
        {
            get => (string)GetValue(HistorySortHeaderProperty);
            set => SetValue(HistorySortHeaderProperty, value);
        }

        public static readonly DependencyProperty HistorySortHeaderProperty =
            DependencyProperty.Register(nameof(HistorySortHeader), typeof(string), typeof(UserControlHistory));

        /// <summary>
        /// Loading takes priority over the partial-result note. When neither applies, the hint line
        /// is collapsed instead of showing empty text.
        /// </summary>
        private void UpdateHistoryLoadHint()
        {
            string key = loadingHistory ? "HistoryLoadingMore" : hasIncompleteHistory ? "HistoryPartial" : null;
            HistoryLimitHint.Text = key == null ? string.Empty : HistoryText(key);
            HistoryLimitHint.Visibility = key == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// True when any filter narrows the list. Date index 5 (specific date) counts only once a
        /// start date is picked, and indexes 1 to 4 always count. The flag decides between the
        /// no-matches and the no-history empty text, and whether the empty-state clear button
        /// appears.
        /// </summary>
        private bool HasHistoryFilters =>
            !string.IsNullOrWhiteSpace(HistorySearch.Text)
            || HistoryOwnedOnly.IsChecked == true
            || HistoryDateRange.SelectedIndex is > 0 and < 5
            || (HistoryDateRange.SelectedIndex == 5 && HistoryExactDate.StartDate.HasValue);

        private void HandleHistorySearchChanged(object sender, TextChangedEventArgs e)
        {
            HandleHistoryFilterChanged(sender, e);
        }

        private void HandleHistoryDateChanged(object sender, SelectionChangedEventArgs e)
        {
            HandleHistoryFilterChanged(sender, e);
        }

        /// <summary>
        /// Shared by every filter control. Any change clears the whole selection, including ids
        /// picked on other pages, and returns to page 1, because the old page number may no longer
        /// exist under the new filter.
        /// </summary>
        private void HandleHistoryFilterChanged(object sender, RoutedEventArgs e)
        {
            if (!historyFiltersReady || paging == null)
            {
                return;
            }

            // The calendar row appears only for the specific-date choice at index 5.
            HistoryCalendarPanel.Visibility = HistoryDateRange.SelectedIndex == 5
                ? Visibility.Visible
                : Visibility.Collapsed;
            ClearHistorySelection();
            ShowHistoryPage(1);
        }

        /// <summary>
        /// The ready flag is dropped so the four resets below do not each re-render. Then one
        /// explicit call applies the cleared state, and it lands on page 1.
        /// </summary>
        private void HandleClearHistoryFilters(object sender, RoutedEventArgs e)
        {
            historyFiltersReady = false;
            HistorySearch.Text = string.Empty;
            HistoryOwnedOnly.IsChecked = false;
            HistoryDateRange.SelectedIndex = 0;
            HistoryExactDate.SetRange(null, null);
            historyFiltersReady = true;
            HandleHistoryFilterChanged(sender, e);
        }

        /// <summary>
        /// A new sort order starts from page 1 again and refreshes the header arrow text.
        /// </summary>
        private void HandleHistorySortChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!historyFiltersReady || paging == null)
            {
                return;
            }

            UpdateHistorySortHeader();
            ShowHistoryPage(1);
        }

        /// <summary>
        /// Flips the sort combo box between newest first (index 0) and oldest first (index 1).
        /// </summary>
        private void HandleHistorySortHeader(object sender, RoutedEventArgs e)
        {
            HistorySort.SelectedIndex = HistorySort.SelectedIndex == 0 ? 1 : 0;
        }

        /// <summary>
        /// An up arrow marks oldest first (ascending start time) and a down arrow marks newest
        /// first.
        /// </summary>
        private void UpdateHistorySortHeader()
        {
            HistorySortHeader = Properties.Resources.StartTime + (HistorySort.SelectedIndex == 1 ? " ↑" : " ↓");
        }

        private void HandleClearHistorySelection(object sender, RoutedEventArgs e)
        {
            // Re-renders the current page so that the now-unchecked boxes are redrawn.
            ClearHistorySelection();
            ShowHistoryPage(paging.CurrentPage);
        }

        /// <summary>
        /// Clears both the id list and the per-meeting flags the checkboxes bind to, so the two
        /// stay in agreement.
        /// </summary>
        private void ClearHistorySelection()
        {
            deleteList.Clear();
            foreach (GetMeetingHistoryModel.Meeting meeting in loadedMeetings)
            {
                meeting.is_delete_select = false;
            }
        }

        /// <summary>
        /// A user without a user code owns nothing. Otherwise the meeting's user_code must match
        /// exactly, compared ordinally.
        /// </summary>
        private bool IsOwnHistoryMeeting(GetMeetingHistoryModel.Meeting meeting)
        {
            return !string.IsNullOrEmpty(AppContext.User?.UserCode)
                && string.Equals(meeting.user_code, AppContext.User.UserCode, StringComparison.Ordinal);
        }

        /// <summary>
        /// The first attempt reads an offset-bearing timestamp with the invariant culture and
        /// converts it to local time. Text without an offset falls through to a current-culture
        /// parse as local time. Null means neither parse succeeded, and the date filter then drops
        /// that meeting.
        /// </summary>
        private static DateTime? ParseHistoryStartDate(string value)
        {
            if (DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTimeOffset utc))
            {
                return utc.LocalDateTime;
            }
            if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime local))
            {
                return local;
            }
            return null;
        }

        /// <summary>
        /// Works only on loadedMeetings in memory; no request is sent. The range is inclusive on
        /// calendar dates: "last 7 days" on the 10th keeps the 4th through the 10th, and "this
        /// month" runs from the 1st to today.
        /// </summary>
        private List<GetMeetingHistoryModel.Meeting> FilterHistoryMeetings()
        {
            DateTime? from = null;
            DateTime? to = null;
            DateTime today = DateTime.Today;
            switch (HistoryDateRange.SelectedIndex)
            {
                case 1:
                    from = to = today;
                    break;
                case 2:
                    from = today.AddDays(-6);
                    to = today;
                    break;
                case 3:
                    from = today.AddDays(-29);
                    to = today;
                    break;
                case 4:
                    from = new DateTime(today.Year, today.Month, 1);
                    to = today;
                    break;
                case 5:
                    // With a specific date, either end may be null, which leaves that side of the
                    // range open.
                    from = HistoryExactDate.StartDate;
                    to = HistoryExactDate.EndDate;
                    break;
            }

            // The search is trimmed and case-insensitive, and it matches the meeting name or the
            // current preview content. Previews that arrive later can therefore change the
            // results.
            string query = (HistorySearch.Text ?? string.Empty).Trim();
            IOrderedEnumerable<GetMeetingHistoryModel.Meeting> meetings = loadedMeetings
                .Where(meeting =>
                {
                    if (HistoryOwnedOnly.IsChecked == true && !IsOwnHistoryMeeting(meeting))
                    {
                        return false;
                    }
                    if (query.Length > 0
                        && (meeting.name ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0
                        && (meeting.content ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        return false;
                    }

                    DateTime? startDate = historyStartDates[meeting];
                    // Once any date bound is set, meetings without a parsed start date are
                    // excluded.
                    if ((from.HasValue || to.HasValue) && !startDate.HasValue)
                    {
                        return false;
                    }
                    return (!from.HasValue || startDate.Value.Date >= from.Value.Date)
                        && (!to.HasValue || startDate.Value.Date <= to.Value.Date);
                })
                .OrderBy(meeting => historyStartDates[meeting] == null ? 1 : 0);
            return (HistorySort.SelectedIndex == 1
                ? meetings.ThenBy(meeting => historyStartDates[meeting])
                : meetings.ThenByDescending(meeting => historyStartDates[meeting])).ToList();
        }

        /// <summary>
        /// Writes the match count and the "from to" range of the shown page. With 23 matches and
        /// page 3 of 10 the range reads 21 to 23. With no matches both ends are 0 instead of 1 to
        /// 0.
        /// </summary>
        private void UpdateHistoryResultText(int count, bool showEmptyMessage)
        {
            HistoryCount.Text = string.Format(HistoryText("HistoryCount"), count);
            HistoryRange.Text = string.Format(
                HistoryText("HistoryRange"),
                count == 0 ? 0 : paging.Offset + 1,
                Math.Min(paging.Offset + paging.Limit, count));
            HistoryEmptyText.Text = HasHistoryFilters
                ? HistoryText("HistoryNoMatches")
                : Properties.Resources.NoMeetingHistory;
            // The empty-state clear button appears only when the empty message is allowed, nothing
            // matched, and a filter is the reason.
            HistoryEmptyClear.Visibility = showEmptyMessage && count == 0 && HasHistoryFilters
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private List<GetMeetingHistoryModel.Meeting> loadedMeetings = new();
        /// <summary>
        /// Ids of the user's own meetings that are ticked for deletion, across every page. It is
        /// kept free of duplicates and pruned on each render.
        /// </summary>
        private List<int> deleteList = new List<int>();
        /// <summary>
        /// Scope for the running delete. It is cancelled when the control is hidden or unloaded, or
        /// when a delete ends.
        /// </summary>
        private readonly LatestOperationScope historyDeletion = new();
        /// <summary>
        /// Versioned load gate. TryBegin hands out the version that each async step checks with
        /// IsCurrent, and ShouldReload asks for another load once the current one completes.
        /// </summary>
        private readonly ReloadablePageLoad historyLoad = new();
        /// <summary>
        /// Filters must be ready before Init starts the first load, because ShowHistoryPage reads
        /// the filter controls.
        /// </summary>
        public UserControlHistory(MainWindow _mainWindow, int pageNumber = 1)
        {
            InitializeComponent();
            InitializeHistoryFilters();
            // On unload, the pending load and any delete are abandoned and the busy state is
            // cleared, so a later Loaded starts fresh.
            Unloaded += (_, _) =>
            {
                historyLoad.Unload();
                historyDeletion.Cancel();
                SetListLoading(false);
            };
            // Hiding the control cancels a delete in progress. Its session predicate also requires
            // IsVisible.
            IsVisibleChanged += (_, args) =>
            {
                if (args.NewValue is bool isVisible && !isVisible)
                {
                    historyDeletion.Cancel();
                }
            };
            Loaded += (_, _) =>
            {
                // Reloads on re-entry only if the load gate asks for it and the user is still the
                // one who made the last request, keeping the current page.
                if (historyLoad.ShouldReload && ReferenceEquals(historyRequestUser, AppContext.User))
                {
                    GetDataAsync(paging?.CurrentPage ?? 1);
                }
            };
            mainWindow = _mainWindow;
            MeetingListGrid.Visibility = Visibility.Visible;
            Init(pageNumber);
        }

        /// <summary>
        /// The spinner covers the list only when there is nothing cached for this user. With cached
        /// rows, the old page stays visible and the paging buttons stay usable during the refresh.
        /// </summary>
        private void SetListLoading(bool loading)
        {
            loadingHistory = loading;
            bool hasCachedContent = ReferenceEquals(loadedMeetingUser, AppContext.User) && loadedMeetings.Count > 0;
            ListLoading.IsLoading = loading && !hasCachedContent;
            Reload.IsEnabled = !loading;
            Paging.IsEnabled = !loading || hasCachedContent;
            HistorySelectionBar.IsEnabled = !loading;
            // The last-page button stays disabled while later batches are still arriving, because
            // TotalPage is not final yet.
            lastSpecialPageNumber.IsEnabled = !hasIncompleteHistory;
            UpdateHistoryLoadHint();
        }

        /// <summary>
        /// TotalPage is preset to the requested page for the first load. ShowHistoryPage later
        /// recomputes it from the filtered count.
        /// </summary>
        private void Init(int pageNumber = 1)
        {
            paging = new Paging(0, HistoryMeetingsPerPage);
            paging.TotalPage = pageNumber;
            GetDataAsync(pageNumber);
        }

        private bool isRefreshingSelectCurrentPage;
        private bool hasIncompleteHistory;
        private bool loadingHistory;
        private bool deletingHistory;
        private UserInfo historyRequestUser;

        /// <summary>
        /// Loads the full meeting list for the current user. It is async void, so every failure is
        /// caught here. Calls from other threads are re-sent to the UI thread, and a call refused
        /// by TryBegin returns at once.
        /// </summary>
        private async void GetDataAsync(int pageNumber)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => GetDataAsync(pageNumber));
                return;
            }

            UserInfo user = AppContext.User;
            if (paging == null || user == null || !historyLoad.TryBegin(out int version))
            {
                return;
            }
            historyRequestUser = user;

            long started = System.Diagnostics.Stopwatch.GetTimestamp();
            // A changed user (or a first load) has nothing to show yet, so batches are rendered as
            // they arrive. A reload of the same user waits and swaps the whole list in at the end.
            bool switchedUser = !ReferenceEquals(loadedMeetingUser, user);
            int publishedCount = 0;
            // A step stays current only while this load's version is the latest and the same user
            // object is still signed in.
            bool IsCurrent() => historyLoad.IsCurrent(version) && ReferenceEquals(user, AppContext.User);
            // Called by the loader with the growing list. publishedCount marks how many items at
            // the front are already prepared, so each meeting is prepared exactly once; preparing
            // rewrites started_at into display form, so preparing again would re-parse that
            // rewritten text. The first batch goes to the requested page, and later batches keep
            // whatever page the user has moved to.
            void RenderBatch(List<GetMeetingHistoryModel.Meeting> meetings)
            {
                if (publishedCount == 0)
                {
                    historyStartDates.Clear();
                    PerformanceDiagnostic.Record(PerformanceScreen.History, PerformanceStage.FirstBatch, started);
                }
                int renderPage = publishedCount == 0 ? pageNumber : paging.CurrentPage;
                PrepareHistoryMeetings(meetings, publishedCount, user);
                publishedCount = meetings.Count;
                // Marks the list as partial, which suppresses the empty message and shows the
                // loading hint.
                hasIncompleteHistory = true;
                SetHistoryMeetings(meetings, renderPage, false);
                // Batches 2..n keep the loading state until pagination completes.
                SetListLoading(true);
            }

            try
            {
                SetListLoading(true);
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                    return;
                }

                bool hasSessionToken = TokenEx.HasSessionToken();
                if (!IsCurrent())
                {
                    return;
                }
                if (!hasSessionToken)
                {
                    mainWindow.OpenAlertTimeout();
                    return;
                }

                ApiContext api = mainWindow.ApiContext;
                // Each request runs on a worker thread through AuthenticationTokenCoordinator with
                // the current user's codes, the given limit and offset, and created_by "0". The
                // last argument is paging.Limit (10) for a first-page load after a user switch and
                // 200 otherwise.
                Result<List<GetMeetingHistoryModel.Meeting>> result = await MeetingListBatchLoader.LoadAsync<GetMeetingHistoryModel, GetMeetingHistoryModel.Meeting>(
                    (limit, offset) => Task.Run(() => AuthenticationTokenCoordinator.ExecuteRequest(user, (token) =>
                        api.GetMeetingHistory.PostWithHeaderCall(
                        AuthenticatedRequestHeaders.Create(user),
                        "\"user_code\":\"{0}\",\"group_code\":\"{1}\",\"limit\":{2},\"offset\":{3},\"created_by\":\"{4}\"",
                        user.UserCode, user.GroupCode, limit, offset, "0"), data => data.token)),
                    data => data.meetings,
                    meeting => meeting.id,
                    IsCurrent,
                    "過去に参加した会議はありません。",
                    switchedUser ? RenderBatch : null,
                    switchedUser && pageNumber == 1 ? paging.Limit : 200);
                // A null result or a load that was superseded while awaiting is dropped without
                // touching the view.
                if (result == null || !IsCurrent())
                {
                    return;
                }

                // Status 407 and 401 get their own messages. Any other failure falls to the
                // generic branch below.
                if (result.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    PopupHelper.ShowProxyAuthenticationRequiredMessage();
                }
                else if (result.StatusCode == HttpStatusCode.Unauthorized)
                {
                    PopupHelper.ShowMessage(Properties.Resources.AuthenticationFailed);
                }
                else if (result.Success && result.StatusCode == HttpStatusCode.OK && result.Data != null)
                {
                    List<GetMeetingHistoryModel.Meeting> resultData = result.Data;
                    hasIncompleteHistory = false;
                    // No batch was rendered, so every meeting is new and the date cache is rebuilt
                    // from scratch. Otherwise only items past publishedCount are prepared.
                    if (publishedCount == 0)
                    {
                        historyStartDates.Clear();
                    }
                    PrepareHistoryMeetings(resultData, publishedCount, user);
                    SetHistoryMeetings(resultData,
                        publishedCount == 0 ? pageNumber : paging.CurrentPage);
                    PerformanceDiagnostic.Record(
                        PerformanceScreen.History,
                        PerformanceStage.DataReady,
                        started);
                    // Preview loading is fire-and-forget and keeps checking IsCurrent, so a newer
                    // load or a user change stops it.
                    if (resultData.Count > 0)
                    {
                        _ = LoadMeetingPreviewContentsAsync(
                            resultData,
                            IsCurrent,
                            user,
                            (meetingId) => api.GetRemarkListWithTranslation.PostWithHeaderCall(
                                AuthenticatedRequestHeaders.Create(user),
                                "\"id\":{0},\"page\":{1}", meetingId, -1));
                    }
                }
                else
                {
                    // Quotes are stripped before the check. The server text is shown only if it
                    // exactly matches a known message; anything else gets the common message.
                    string message = result.Message ?? string.Empty;
                    ClsLog.Info("API - " + result.StatusCode.ToString() + " - " + message);
                    message = message.Replace("\"", "");
                    PopupHelper.ShowMessage(MessageDefault.ResponseMessages.Contains(message) ? message : MessageDefault.CommonMessage);
                }
            }
            catch (OperationCanceledException) when (!IsCurrent())
            {
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                if (IsCurrent())
                {
                    PopupHelper.ShowMessage(MessageDefault.CommonMessage);
                }
            }
            finally
            {
                // The finally block always ends the busy state and the gate. If a reload was
                // requested meanwhile and the control is still loaded for the same user, the load
                // runs again on the page the user is now on.
                SetListLoading(false);
                historyLoad.Complete();
                if (IsLoaded && historyLoad.ShouldReload && ReferenceEquals(user, AppContext.User))
                {
                    GetDataAsync(publishedCount == 0 ? pageNumber : paging.CurrentPage);
                }
            }
        }

        /// <summary>
        /// Prepares meetings from index first to the end. It fills in the current user code,
        /// replaces the two name tokens with localized resource text, seeds content with the
        /// fallback preview, and records the parsed start date before started_at is replaced with
        /// display text.
        /// </summary>
        private void PrepareHistoryMeetings(
            List<GetMeetingHistoryModel.Meeting> meetings,
            int first,
            UserInfo user)
        {
            for (int index = first; index < meetings.Count; index++)
            {
                GetMeetingHistoryModel.Meeting meeting = meetings[index];
                meeting.current_user_code = user.UserCode;
                meeting.name = (meeting.name ?? string.Empty)
                    .Replace("@YYデスクトップ字幕", Properties.Resources.ReplaceYYDesktopCaption)
                    .Replace("@YYレセプション", Properties.Resources.ReplaceYYDesktopReception);
                meeting.content = BuildMeetingPreviewFallback(meeting.remarks);
                historyStartDates[meeting] = ParseHistoryStartDate(meeting.started_at);
                meeting.started_at = meeting.started_at.ToJapaneseDateFormat();
            }
        }

        /// <summary>
        /// Fetches preview text one meeting at a time. Meetings already on screen come first,
        /// because ordering by Contains descending puts true before false. A failure on one meeting
        /// is logged and the loop moves on to the next.
        /// </summary>
        private async Task LoadMeetingPreviewContentsAsync(
            List<GetMeetingHistoryModel.Meeting> meetings,
            Func<bool> isCurrent,
            UserInfo user,
            Func<int, Result<GetRemarkListWithTranslationModel>> send)
        {
            HashSet<GetMeetingHistoryModel.Meeting> displayed = MeetingsListBox.Items
                .Cast<GetMeetingHistoryModel.Meeting>()
                .ToHashSet();
            bool filterRefreshScheduled = false;
            foreach (GetMeetingHistoryModel.Meeting meeting in meetings.OrderByDescending(displayed.Contains))
            {
                if (!isCurrent())
                {
                    return;
                }
                try
                {
                    // The request runs on a worker thread under the given user's token. The
                    // currency check inside skips the request if a newer load started while this
                    // one was queued, and the null response then falls back to the embedded
                    // remarks.
                    string content = await Task.Run(() => BuildMeetingPreviewContent(
                        AuthenticationTokenCoordinator.ExecuteForUser(user, () =>
                        {
                            if (!isCurrent())
                            {
                                return null;
                            }
                            return send(meeting.id);
                        }, () => null),
                        meeting.remarks));
                    if (!isCurrent())
                    {
                        return;
                    }
                    meeting.content = content;
                    // With a search active, new content can change which meetings match. At most
                    // one background-priority re-render is queued at a time, and it is skipped if
                    // the search has since been cleared.
                    if (!filterRefreshScheduled && !string.IsNullOrWhiteSpace(HistorySearch.Text))
                    {
                        filterRefreshScheduled = true;
                        Dispatcher.InvokeAsync(() =>
                        {
                            filterRefreshScheduled = false;
                            if (isCurrent() && !string.IsNullOrWhiteSpace(HistorySearch.Text))
                            {
                                ShowHistoryPage(paging.CurrentPage);
                            }
                        }, DispatcherPriority.Background);
                    }
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
            }
        }

        /// <summary>
        /// Walks the remarks from last to first, skipping null remarks and types 6 and 10. It
        /// returns the first non-blank text, using second_content when content is blank. For [type
        /// 1 "hi", type 6, type 1 "" with second "yo"] the result is "yo". A non-OK or empty
        /// response uses the fallback.
        /// </summary>
        private static string BuildMeetingPreviewContent(
            Result<GetRemarkListWithTranslationModel> response,
            List<GetMeetingHistoryModel.Remark> fallbackRemarks)
        {
            if (response?.StatusCode == HttpStatusCode.OK)
            {
                List<GetRemarkListWithTranslationModel.Remark> remarks = response.Data?.remarks;
                if (remarks?.Count > 0)
                {
                    for (int index = remarks.Count - 1; index >= 0; index--)
                    {
                        GetRemarkListWithTranslationModel.Remark remark = remarks[index];
                        if (remark == null || remark.remark_type == AppConfig.REMARK_TYPE_IMAGE || remark.remark_type == AppConfig.REMARK_TYPE_CHATGPT)
                        {
                            continue;
                        }

                        string content = string.IsNullOrWhiteSpace(remark.content)
                            ? remark.second_content
                            : remark.content;
                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            return content;
                        }
                    }
                }
            }

            return BuildMeetingPreviewFallback(fallbackRemarks);
        }

        /// <summary>
        /// Takes the non-blank remark with the lowest id. A null or empty list yields an empty
        /// string, never null.
        /// </summary>
        private static string BuildMeetingPreviewFallback(
            List<GetMeetingHistoryModel.Remark> remarks)
        {
            return remarks?
                .Where(remark => remark != null && !string.IsNullOrWhiteSpace(remark.content))
                .OrderBy(remark => remark.id)
                .FirstOrDefault()?
                .content ?? string.Empty;
        }

        /// <summary>
        /// Reads a 3-by-5 grid from paging: row 0 holds the page numbers, row 1 holds 1 for
        /// enabled, and row 2 holds 0 for visible. Each column drives one of the five number
        /// buttons.
        /// </summary>
        private void RefreshNumberOfPages()
        {
            int[,] lengthPagination = paging.GetPageNumbers();

            firstPageNumber.IsEnabled = lengthPagination[1, 0] == 1;
            secondPageNumber.IsEnabled = lengthPagination[1, 1] == 1;
            thirdPageNumber.IsEnabled = lengthPagination[1, 2] == 1;
            fourthPageNumber.IsEnabled = lengthPagination[1, 3] == 1;
            fifthPageNumber.IsEnabled = lengthPagination[1, 4] == 1;

            ((StackPanel)firstPageNumber.Parent).Visibility = lengthPagination[2, 0] == 0 ? Visibility.Visible : Visibility.Collapsed;
            ((StackPanel)secondPageNumber.Parent).Visibility = lengthPagination[2, 1] == 0 ? Visibility.Visible : Visibility.Collapsed;
            ((StackPanel)thirdPageNumber.Parent).Visibility = lengthPagination[2, 2] == 0 ? Visibility.Visible : Visibility.Collapsed;
            ((StackPanel)fourthPageNumber.Parent).Visibility = lengthPagination[2, 3] == 0 ? Visibility.Visible : Visibility.Collapsed;
            ((StackPanel)fifthPageNumber.Parent).Visibility = lengthPagination[2, 4] == 0 ? Visibility.Visible : Visibility.Collapsed;

            firstPageNumber.Content = lengthPagination[0, 0];
            secondPageNumber.Content = lengthPagination[0, 1];
            thirdPageNumber.Content = lengthPagination[0, 2];
            fourthPageNumber.Content = lengthPagination[0, 3];
            fifthPageNumber.Content = lengthPagination[0, 4];

            ((StackPanel)previousSpecialPageNumber.Parent).Visibility = Visibility.Visible;
            ((StackPanel)nextSpecialPageNumber.Parent).Visibility = Visibility.Visible;

            // When the second slot is hidden, at most one number shows, so previous and next are
            // hidden too.
            if (lengthPagination[2, 1] == 1)
            {
                ((StackPanel)previousSpecialPageNumber.Parent).Visibility = Visibility.Collapsed;
                ((StackPanel)nextSpecialPageNumber.Parent).Visibility = Visibility.Collapsed;
            }
            else
            {
                previousSpecialPageNumber.IsEnabled = true;
                nextSpecialPageNumber.IsEnabled = true;
                // The else-if means previous and next are never disabled in the same pass. Next is
                // disabled only on the last page.
                if (lengthPagination[1, 0] == 0)
                {
                    previousSpecialPageNumber.IsEnabled = false;
                }
                else if (paging.CurrentPage == paging.TotalPage)
                {
                    nextSpecialPageNumber.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// Dispatch depends on button names. Only the four arrow buttons contain "Special", and the
        /// numbered buttons go to the page number in their content.
        /// </summary>
        private void HandleClickPage(object sender, RoutedEventArgs e)
        {
            Button senderButton = (Button)sender;
            if (senderButton.Name.Contains("Special"))
            {
                if (senderButton.Name.Contains("first"))
                {
                    ShowHistoryPage(1);
                }
                if (senderButton.Name.Contains("previous"))
                {
                    ShowHistoryPage(paging.CurrentPage - 1);
                }
                if (senderButton.Name.Contains("last"))
                {
                    ShowHistoryPage(paging.TotalPage);
                }
                if (senderButton.Name.Contains("next"))
                {
                    ShowHistoryPage(paging.CurrentPage + 1);
                }
            }
            else
            {
                ShowHistoryPage(senderButton.Content.ToString().ToInt());
            }
        }

        /// <summary>
        /// Rebinds the same list, so the item templates read is_delete_select and content again.
        /// </summary>
        private void ReloadListMeetings()
        {
            List<GetMeetingHistoryModel.Meeting> list = (List<GetMeetingHistoryModel.Meeting>)MeetingsListBox.ItemsSource;
            MeetingsListBox.ItemsSource = null;
            MeetingsListBox.ItemsSource = list;
        }

        /// <summary>
        /// Switching users drops the old selection. The list is copied, so later changes to the
        /// caller's list do not affect the cache. Dates of meetings that are no longer loaded are
        /// removed, and new meetings get a date from started_at.
        /// </summary>
        private void SetHistoryMeetings(List<GetMeetingHistoryModel.Meeting> meetings, int pageNumber = 1, bool showEmptyMessage = true)
        {
            if (loadedMeetingUser != null && !ReferenceEquals(loadedMeetingUser, AppContext.User))
            {
                deleteList.Clear();
            }
            loadedMeetings = meetings?.ToList() ?? new List<GetMeetingHistoryModel.Meeting>();
            loadedMeetingUser = AppContext.User;

            foreach (GetMeetingHistoryModel.Meeting removedMeeting in historyStartDates.Keys
                .Except(loadedMeetings)
                .ToList())
            {
                historyStartDates.Remove(removedMeeting);
            }
            foreach (GetMeetingHistoryModel.Meeting loadedMeeting in loadedMeetings)
            {
                if (!historyStartDates.ContainsKey(loadedMeeting))
                {
                    historyStartDates[loadedMeeting] = ParseHistoryStartDate(loadedMeeting.started_at);
                }
            }
            UpdateHistoryMeetingDates();

            ShowHistoryPage(pageNumber, showEmptyMessage);
        }

        /// <summary>
        /// Renders one page from the cache and sets the list, pager, counts and empty state. A page
        /// number that is out of range is handed to paging.CallPage unchanged.
        /// </summary>
        private void ShowHistoryPage(int pageNumber, bool showEmptyMessage = true)
        {
            // If the signed-in user differs from the owner of the cache, everything cached is
            // discarded before filtering, so another user's meetings never show.
            if (!ReferenceEquals(loadedMeetingUser, AppContext.User))
            {
                loadedMeetings.Clear();
                historyStartDates.Clear();
                UpdateHistoryMeetingDates();
                deleteList.Clear();
            }

            // 追加バッチが残るあいだは部分表示のまま空メッセージを出さない
            showEmptyMessage &= !hasIncompleteHistory;
            List<GetMeetingHistoryModel.Meeting> filteredMeetings = FilterHistoryMeetings();
            // Ids the current filter hides, or that belong to someone else, are removed from the
            // selection. A hidden meeting is never deleted without being seen.
            HashSet<int> selectableIds = filteredMeetings
                .Where(IsOwnHistoryMeeting)
                .Select(meeting => meeting.id)
                .ToHashSet();
            deleteList.RemoveAll(id => !selectableIds.Contains(id));
            paging.TotalData = filteredMeetings.Count;
            // Rounds up with at least one page: 23 matches give (23+9)/10 = 3 pages, and 0 matches
            // give 1.
            paging.TotalPage = Math.Max(1, (filteredMeetings.Count + paging.Limit - 1) / paging.Limit);
            paging.CallPage(pageNumber);
            List<GetMeetingHistoryModel.Meeting> pageMeetings = filteredMeetings
                .Skip(paging.Offset)
                .Take(paging.Limit)
                .ToList();

            // Flags are pushed to every cached meeting, not only this page, while the guard stops
            // the checkbox handlers from reacting to the rebinding.
            isApplyingHistoryView = true;
            try
            {
                foreach (GetMeetingHistoryModel.Meeting meeting in loadedMeetings)
                {
                    meeting.is_delete_select = deleteList.Contains(meeting.id);
                }
                MeetingsListBox.ItemsSource = pageMeetings;
            }
            finally
            {
                isApplyingHistoryView = false;
            }

            RefreshSelectCurrentPageState();
            firstSpecialPageNumber.Visibility = Visibility.Visible;
            lastSpecialPageNumber.Visibility = Visibility.Visible;
            RefreshNumberOfPages();

            TxtEmptyData.Visibility = showEmptyMessage && pageMeetings.Count == 0
                ? Visibility.Visible
                : Visibility.Hidden;
            UpdateHistoryResultText(filteredMeetings.Count, showEmptyMessage);

            MeetingsListBox.FindScrollViewer()?.ScrollToTop();
        }

        /// <summary>
        /// Does the same network and session checks as the other actions, then drops the selection
        /// and loads page 1.
        /// </summary>
        private void HandleReload(object sender, RoutedEventArgs e)
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
            }
            else if (!TokenEx.HasSessionToken())
            {
                mainWindow.OpenAlertTimeout();
            }
            else
            {
                ClearHistorySelection();
                ShowHistoryPage(paging.CurrentPage);
                GetDataAsync(1);
            }
        }
        /// <summary>
        /// Only the user's own meetings can be selected. The id is added once even if Checked fires
        /// again.
        /// </summary>
        private void CheckBoxCheckedHandle(object sender, RoutedEventArgs e)
        {
            if (isApplyingHistoryView)
            {
                return;
            }

            GetMeetingHistoryModel.Meeting meeting = (sender as FrameworkElement)?.DataContext as GetMeetingHistoryModel.Meeting;
            if (meeting == null || !IsOwnHistoryMeeting(meeting))
            {
                return;
            }

            meeting.is_delete_select = true;
            if (!deleteList.Contains(meeting.id))
            {
                deleteList.Add(meeting.id);
            }
            RefreshSelectCurrentPageState();
        }

        /// <summary>
        /// Unchecking removes the id whatever the owner, so a stale id can always be cleared.
        /// </summary>
        private void CheckBoxUncheckedHandle(object sender, RoutedEventArgs e)
        {
            if (isApplyingHistoryView)
            {
                return;
            }

            GetMeetingHistoryModel.Meeting meeting = (sender as FrameworkElement)?.DataContext as GetMeetingHistoryModel.Meeting;
            if (meeting == null)
            {
                return;
            }

            meeting.is_delete_select = false;
            deleteList.Remove(meeting.id);
            RefreshSelectCurrentPageState();
        }

        /// <summary>
        /// The header box selects or clears the selectable meetings on the current page only. Ids
        /// picked on other pages stay. The guard ignores the Checked/Unchecked events that
        /// RefreshSelectCurrentPageState raises when it sets IsChecked.
        /// </summary>
        private void HandleSelectCurrentPageMeetings(object sender, RoutedEventArgs e)
        {
            if (isRefreshingSelectCurrentPage)
            {
                return;
            }

            if (MeetingsListBox.ItemsSource is not List<GetMeetingHistoryModel.Meeting> list)
            {
                return;
            }

            bool isChecked = sender is CheckBox checkBox && checkBox.IsChecked == true;

            foreach (GetMeetingHistoryModel.Meeting meeting in list)
            {
                // Selectability here comes from the owner field's text ("Visible"), the same value
                // that shows the row checkbox.
                if (meeting.owner == Visibility.Visible.ToString())
                {
                    meeting.is_delete_select = isChecked;
                    if (isChecked)
                    {
                        if (!deleteList.Contains(meeting.id))
                        {
                            deleteList.Add(meeting.id);
                        }
                    }
                    else
                    {
                        deleteList.Remove(meeting.id);
                    }
                }
            }
            ReloadListMeetings();
            RefreshSelectCurrentPageState();
        }

        /// <summary>
        /// The header box has three states: checked when every selectable row on the page is
        /// ticked, indeterminate (null) when some are, and unchecked when none are. It is disabled
        /// on a page with no own meetings. The selection bar counts ids on all pages.
        /// </summary>
        private void RefreshSelectCurrentPageState()
        {
            isRefreshingSelectCurrentPage = true;
            try
            {
                List<GetMeetingHistoryModel.Meeting> list = MeetingsListBox.ItemsSource as List<GetMeetingHistoryModel.Meeting>;
                bool hasSelectableMeeting = false;
                bool allSelectableMeetingsChecked = true;
                bool hasCheckedSelectableMeeting = false;

                if (list != null)
                {
                    foreach (GetMeetingHistoryModel.Meeting meeting in list)
                    {
                        if (meeting.owner == Visibility.Visible.ToString())
                        {
                            hasSelectableMeeting = true;
                            hasCheckedSelectableMeeting |= meeting.is_delete_select;
                            if (!meeting.is_delete_select)
                            {
                                allSelectableMeetingsChecked = false;
                            }
                        }
                    }
                }

                CheckBox selectCurrentPageCheckBox = GetSelectCurrentPageMeetingsCheckBox();
                if (selectCurrentPageCheckBox != null)
                {
                    selectCurrentPageCheckBox.IsEnabled = hasSelectableMeeting;
                    selectCurrentPageCheckBox.IsChecked = hasSelectableMeeting && allSelectableMeetingsChecked
                        ? true
                        : hasCheckedSelectableMeeting ? null : false;
                }

                HistorySelectionBar.Visibility = deleteList.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                HistorySelectedCount.Text = string.Format(HistoryText("HistorySelectedCount"), deleteList.Count);
            }
            finally
            {
                isRefreshingSelectCurrentPage = false;
            }
        }

        /// <summary>
        /// The template is applied first so that the named part exists even before the list has
        /// rendered.
        /// </summary>
        private CheckBox GetSelectCurrentPageMeetingsCheckBox()
        {
            MeetingsListBox.ApplyTemplate();
            return MeetingsListBox.Template.FindName("SelectCurrentPageMeetings", MeetingsListBox) as CheckBox;
        }

        /// <summary>
        /// Checks the network and session, then supplies the confirm dialog and a worker-thread
        /// request that posts the ids as a JSON array (ids 3 and 7 become "ids":[3,7]). Afterwards
        /// it reloads page 1.
        /// </summary>
        private async void HandleDelete(object sender, RoutedEventArgs e)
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

            ApiContext api = mainWindow.ApiContext;
            await DeleteSelectedMeetingsAsync(
                () => AppDialogService.ConfirmAsync(
                    MainWindow.Instance,
                    Properties.Resources.DeleteConfirm,
                    Properties.Resources.DoDelete,
                    Properties.Resources.Cancel,
                    null,
                    false),
                (user, ids, token) => Task.Run(() =>
                {
                    token.ThrowIfCancellationRequested();
                    Dictionary<string, string> headers = AuthenticatedRequestHeaders.Create(user);
                    return api.DeleteMeetingCommonVersion.PostWithHeaderCall(
                        headers,
                        "\"ids\":{0}",
                        JsonConvert.SerializeObject(ids));
                }, token),
                PopupHelper.ShowMessage,
                () => PopupHelper.ShowProxyAuthenticationRequiredMessage(),
                () => GetDataAsync(1));
        }

        /// <summary>
        /// Deletes the selected ids once. It must run on the UI thread and returns quietly when a
        /// delete is already running, the control is not shown, or the cached list belongs to
        /// another user. The session stays current only while the control is loaded, visible and
        /// the same user is signed in.
        /// </summary>
        private async Task DeleteSelectedMeetingsAsync(
            Func<Task<bool>> confirm,
            Func<UserInfo, int[], CancellationToken, Task<Result<DeleteMeetingModel>>> send,
            Action<string> showMessage,
            Action showProxyAuthentication,
            Action reload)
        {
            Dispatcher.VerifyAccess();
            UserInfo user = AppContext.User;
            if (deletingHistory || !IsLoaded || !IsVisible || user == null || !ReferenceEquals(user, loadedMeetingUser))
            {
                return;
            }
            int[] ids = deleteList.Distinct().ToArray();
            if (ids.Length == 0)
            {
                return;
            }

            // A null lease means the scope refused entry, so nothing runs.
            LatestOperationScope.Session session = historyDeletion.Begin(
                () => IsLoaded && IsVisible && ReferenceEquals(user, AppContext.User));
            using IDisposable lease = session.TryEnter();
            if (lease == null)
            {
                return;
            }

            deletingHistory = true;
            Delete.IsEnabled = false;
            try
            {
                // Currency is checked again after the dialog and after the request, because the
                // user may have switched or hidden the view while either was awaited.
                if (!await confirm() || !session.IsCurrent)
                {
                    return;
                }

                Result<DeleteMeetingModel> result = await send(user, ids, session.Token);
                if (!session.IsCurrent)
                {
                    return;
                }
                if (result?.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                {
                    showProxyAuthentication();
                    return;
                }
                if (result?.StatusCode != HttpStatusCode.OK
                    || result.Data?.status_message == null)
                {
                    showMessage(Properties.Resources.DeleteFailed);
                    return;
                }

                // A meeting counts as deleted only if the server reports success for an id that
                // was actually requested. Unreported ids count as failed.
                HashSet<int> succeeded = result.Data.status_message
                    .Where(item => item != null && item.status && ids.Contains(item.meeting_id))
                    .Select(item => item.meeting_id)
                    .ToHashSet();
                historyLoad.Unload();
                deleteList.RemoveAll(succeeded.Contains);
                foreach (GetMeetingHistoryModel.Meeting meeting in loadedMeetings)
                {
                    meeting.is_delete_select = deleteList.Contains(meeting.id);
                }
                RefreshSelectCurrentPageState();
                int[] failed = ids.Where(id => !succeeded.Contains(id)).ToArray();
                // Failed ids are listed in brackets before the failure text, for example "[4][9]".
                // When all succeeded, only the completion text is shown.
                showMessage(failed.Length == 0
                    ? Properties.Resources.DeleteCompleted
                    : string.Concat(failed.Select(id => "[" + id + "]")) + Properties.Resources.DeleteFailed);
                if (session.IsCurrent)
                {
                    reload();
                }
            }
            catch (OperationCanceledException) when (!session.IsCurrent)
            {
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                if (session.IsCurrent)
                {
                    showMessage(Properties.Resources.DeleteFailed);
                }
            }
            finally
            {
                deletingHistory = false;
                Delete.IsEnabled = true;
                // Only this session's own scope is cancelled, so a newer delete that has already
                // begun is left running.
                if (ReferenceEquals(historyDeletion.Current, session))
                {
                    historyDeletion.Cancel();
                }
            }
        }
        /// <summary>
        /// Reloads the current page, then brings the main window to the front for about half a
        /// second. The reset to non-topmost runs back on the UI thread.
        /// </summary>
        public void ReloadCurrentPage()
        {
            GetDataAsync(paging.CurrentPage);

            mainWindow.Topmost = true;
            BackgroundThreadHelper.Start(() =>
            {
                Thread.Sleep(500);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    mainWindow.Topmost = false;
                });
            });
        }

        /// <summary>
        /// Clicks that land inside a checkbox or button in the row are left to that control. Any
        /// other click selects the row's meeting and opens it.
        /// </summary>
        private void ListBoxItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (IsClickFromInteractiveElement(e.OriginalSource as DependencyObject))
            {
                return;
            }

            if ((sender as FrameworkElement)?.DataContext is GetMeetingHistoryModel.Meeting meeting)
            {
                MeetingsListBox.SelectedItem = meeting;
            }

            OpenSelectedHistoryMeeting();
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element. A null source returns false.
        /// </summary>
        private static bool IsClickFromInteractiveElement(DependencyObject source)
        {
            while (source != null)
            {
                if (source is CheckBox || source is Button)
                {
                    return true;
                }

                source = VisualTreeHelper.GetParent(source);
            }

            return false;
        }

        /// <summary>
        /// Opens the selected meeting's history panel. A password prompt appears only when the
        /// meeting has a password (from the service check or the exists_password flag) and the
        /// current user is not its owner; owners open directly.
        /// </summary>
        private async void OpenSelectedHistoryMeeting()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
            }
            else if (!TokenEx.CheckToken(mainWindow.ApiContext))
            {
                mainWindow.OpenAlertTimeout();
            }
            else
            {
                GetMeetingHistoryModel.Meeting meetingSelected = (GetMeetingHistoryModel.Meeting)MeetingsListBox.SelectedValue;
                if (meetingSelected == null)
                {
                    return;
                }
                if (MeetingPasswordService.Exists(mainWindow.ApiContext, meetingSelected.id.ToString(), meetingSelected.current_user_code) ||
                    meetingSelected.exists_password)
                {
                    if (meetingSelected.user_code != meetingSelected.current_user_code)
                    {
                        // Of the four callbacks, the first and third open the panel and refresh
                        // the list. The second and fourth close an open history panel if it shows
                        // this meeting, then refresh the list.
                        CPasswordChecking cPasswordChecking = new CPasswordChecking(mainWindow.RootContentDialogHost, meetingSelected.id.ToString(), delegate (object s, PasswordEventArgs args)
                        {
                            ClsLog.Info(string.Format("会議ID:[{0}]パスワードチェック OK 履歴パネル画面を表示します。", meetingSelected.id.ToString()));
                            mainWindow.OpenHistoryPanel(meetingSelected.id.ToString(), AppContext.User.UserCode, meetingSelected.name, meetingSelected.user_code);
                            ReloadListMeetings();
                        }, delegate (object s, PasswordEventArgs args)
                        {
                            if (PanelHistory.Instance != null)
                            {
                                if (meetingSelected.id.ToString().Equals(PanelHistory.Instance.MeetingId))
                                {
                                    PanelHistory.Instance.ClickClose(null, null);
                                }
                            }
                            ReloadListMeetings();
                        }, null, delegate (object s, PasswordEventArgs args)
                        {
                            ClsLog.Info(string.Format("会議ID:[{0}]パスワードチェック 前回ログイン済み 履歴パネル画面を表示します。", meetingSelected.id.ToString()));
                            mainWindow.OpenHistoryPanel(meetingSelected.id.ToString(), AppContext.User.UserCode, meetingSelected.name, meetingSelected.user_code);
                            ReloadListMeetings();
                        }, delegate (object s, PasswordEventArgs args)
                        {
                            if (PanelHistory.Instance != null)
                            {
                                if (meetingSelected.id.ToString().Equals(PanelHistory.Instance.MeetingId))
                                {
                                    PanelHistory.Instance.ClickClose(null, null);
                                }
                            }
                            ReloadListMeetings();
                        });
                        await cPasswordChecking.ShowSettingAsync();
                        return;
                    }
                }

                ClsLog.Info(string.Format("会議ID:[{0}] 履歴パネル画面を表示します。", meetingSelected.id.ToString()));
                mainWindow.OpenHistoryPanel(meetingSelected.id.ToString(), AppContext.User.UserCode, meetingSelected.name, meetingSelected.user_code);
            }
        }
    }
}
