/*
 * Lets the user look up colleagues by mail text, collect chosen ones into a participant list, and
 * start a meeting limited to them. A search posts the group code and the typed word on a
 * background thread, then marshals the results back to the UI thread to refill SearchCollection,
 * which SearchListView shows. The add and subtract buttons move the selected SearchedUser between
 * that list and AddCollection, which AddListView shows. OK takes a copy of AddCollection, closes
 * the window, creates the channel off the UI thread and shows the outcome through the dispatcher.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
namespace ZalreLia.Controls
{
    /// <summary>
    /// CLimitedNewMeeting.xaml の相互作用ロジック
    /// </summary>
	using Wpf.Ui.Controls;
	using System.Collections.ObjectModel;
	using System.Windows;
	using System.Windows.Controls;
	using ZalreLia.Models;
	using ZalreLia.UI.Shared;
	using Microsoft.Win32;

	public partial class CLimitedNewMeeting : CPopupWindowBase, IDisposable
    {
		/// <summary>
		/// Row model shared by both list views; the XAML templates bind Name and Mail, and the
		/// search fills only those two.
		/// </summary>
		public class SearchedUser
		{
			public string Name { get; set; }

			public string Mail { get; set; }

			public string Role { get; set; }
		}

        /// <summary>
        /// The search word is copied from searchMail on the UI thread, so the background search
        /// reads a plain string instead of touching the TextBox from another thread.
        /// </summary>
        private string mail;

        /// <summary>
        /// Minimum gap, in device-independent units, kept between the owner's top edge and the
        /// popup when the owner is too short to centre it.
        /// </summary>
        private readonly double PANEL_TOP_OFFSET = 40;

		public CLimitedNewMeeting(MainWindow window, bool isTopmost) : base(window, isTopmost)
		{
			InitializeComponent();
			// タスクトレイにアイコンを出さない
			ShowInTaskbar = false;

			// メインフォーム親子化
			parent = MainWindow.Instance;

			mIsDisposed = false;
			// Position stays at 0,0 when there is no parent; the size always comes from the XAML
			// border, which is 640 by 480.
			double topPos = 0;
			double leftPos = 0;
			double width = PopupWindowBorder.Width;
			double height = PopupWindowBorder.Height;

            if (parent != null)
			{
				// Centres vertically only if the owner's height minus the offset exceeds the
				// popup. For example, an owner 800 tall at RealTop 100 gives 100 + 400 - 240 =
				// 260. An owner 500 tall (460 is not above 480) pins the top at RealTop + 40.
				if (window.ActualHeight - PANEL_TOP_OFFSET > PopupWindowBorder.Height)
				{
                        topPos = window.RealTop + window.ActualHeight / 2 - PopupWindowBorder.Height / 2;
				}
				else
				{
					topPos = window.RealTop + PANEL_TOP_OFFSET;
				}

				// Horizontal centring is always applied. For example, RealLeft 0 and width 1200
				// give 600 - 320 = 280. The offset turns negative for an owner narrower than 640.
				leftPos = window.RealLeft + (window.ActualWidth / 2 - PopupWindowBorder.Width / 2);
			}
            SetWindowSizeAndPositionNoParent(topPos, leftPos, width, height);

            // Field initializers run before this constructor body, so both collections exist here;
            // each list view binds ItemsSource to its DataContext, and this assignment is what
            // links them.
            SearchListView.DataContext = SearchCollection;
            AddListView.DataContext = AddCollection;
		}

        private ObservableCollection<SearchedUser> SearchCollection = new ObservableCollection<SearchedUser>();
        private ObservableCollection<SearchedUser> AddCollection = new ObservableCollection<SearchedUser>();

        private static System.Windows.Forms.DialogResult result = System.Windows.Forms.DialogResult.No;

		#region Dispose Resource

        bool mIsDisposed;

        public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The lock makes the flag test-and-set a single step, so a second call returns at once.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			lock (this)
			{
				if (mIsDisposed) return;
				mIsDisposed = true;
			}
		}
		#endregion

		public void ShowSetting()
		{
			Show();
		}
		/// <summary>
		/// Topmost is set before ShowDialog, so it holds for the whole modal session. The call
		/// blocks until the window closes and then returns the static result field.
		/// </summary>
		public System.Windows.Forms.DialogResult Show(bool isTopmost)
		{
			MainWindow.Instance?.LowerPrimaryBoardForDialog();
            Topmost = isTopmost;

			// 窓を表示
			ShowDialog();
			return result;
        }

        private void SearchBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The checks run in order (network, session token, empty input), and each one
                // returns before any request is sent. An empty box leaves the earlier results in
                // place.
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    PopupHelper.ShowMessage(ZalreLia.Contanst.MessageDefault.NetworkDisconnect);
                    return;
                }

                if (!Extensions.TokenEx.HasSessionToken())
                {
                    MainWindow.Instance.OpenAlertTimeout();
                    return;
                }

                if (searchMail.Text == "")
                {
                    return;
                }
                mail = searchMail.Text.ToString();
            }
            catch (Exception ex)
            {
                ZalreLia.Infrastructure.Logging.ClsLog.Error(ex);
                CLoading.Spinner.HideImmediately();
                return;
            }

            // Reached only when every check passed. SearchCollection is bound to a view, so each
            // change to it is sent back through the dispatcher to the UI thread.
            ZalreLia.Infrastructure.Threading.BackgroundThreadHelper.Start(new ThreadStart(() =>
            {
                try
                {
                    var headers = ZalreLia.Services.Authentication.AuthenticatedRequestHeaders.Create(AppContext.User);
                    // The template holds the body fields without braces and is filled with the
                    // group code and the search word, in that order.
                    var httpResponse = MainWindow.Instance.ApiContext.SearchUserCommonVersion.PostWithHeaderCall(
                        headers,
                        @"""group_code"":""{0}"",""word"":""{1}""",
                        AppContext.User.GroupCode,
                        mail);

                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        var foundUsers = httpResponse.Data.users;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // Results replace earlier ones rather than being appended. An empty
                            // user list yields one placeholder row whose Mail holds a no-hit
                            // message.
                            SearchCollection.Clear();
                            if (foundUsers.Count != 0)
                            {
                                foundUsers.ForEach((user) =>
                                {
                                    SearchedUser t = new SearchedUser
                                    {
                                        Mail = user.email,
                                        Name = user.name,
                                    };
                                    SearchCollection.Add(t);

                                });
                            }
                            else {
                                SearchedUser t = new SearchedUser
                                {
                                    Mail = "ヒットするユーザーがいません",
                                    Name = "",
                                };
                                SearchCollection.Add(t);
                            }
                        });
                    }
                    else
                    {
                        // A proxy authentication reply shows its own message and returns at once,
                        // without touching the lists.
                        if (httpResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            ZalreLia.UI.Shared.PopupHelper.ShowProxyAuthenticationRequiredMessage();
                            return;
                        }
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            //APIエラー情報取得
                            var errorResponce = Newtonsoft.Json.JsonConvert.DeserializeObject<ZalreLia.Models.APIErrResponse>(httpResponse.Message).error_discription;
                            // Strips one pair of surrounding quotes and ensures a leading ※, so
                            // "\"bad\"" becomes ※bad.
                            if (errorResponce.StartsWith("\"") && errorResponce.EndsWith("\""))
                            {
                                errorResponce = errorResponce.Substring(1, errorResponce.Length - 2);
                            }
                            if (!errorResponce.StartsWith("※"))
                            {
                                errorResponce = "※" + errorResponce;
                            }
                            PopupHelper.ShowMessage(errorResponce);
                        });
                    }

                }
                catch (Exception e)
                {
                    // Any failure in the background search is only logged, so both lists stay as
                    // they were.
                    ZalreLia.Infrastructure.Logging.ClsLog.Error(e);
                }
            }));
        }

        /// <summary>
        /// Contains compares references because SearchedUser does not override Equals. The same row
        /// object cannot be added twice, but a row from a fresh search for the same person can.
        /// </summary>
        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            if (SearchListView.SelectedItem == null)
                return;

            SearchedUser item = (SearchedUser)SearchListView.SelectedItem;
            if (AddCollection.Contains(item))
            {
                return;
            }
            // Click handlers already run on the UI thread, where Invoke executes the add
            // immediately.
            Application.Current.Dispatcher.Invoke(() => {
                AddCollection.Add(item);
            });
        }

        private void SubtractBtn_Click(object sender, RoutedEventArgs e)
        {
            if (AddListView.SelectedItem == null)
                return;

            SearchedUser item = (SearchedUser)AddListView.SelectedItem;
            // Remove also compares by reference and does nothing if the item is absent.
            AddCollection.Remove(item);
        }
        private void ClickCancelHandle(object sender, RoutedEventArgs e)
		{
            Close();

        }

        /// <summary>
        /// ToList takes a separate list before the window closes, so the background work does not
        /// see later changes to AddCollection; an empty list is not rejected here.
        /// </summary>
        private void ClickOkHandle(object sender, RoutedEventArgs e)
        {
            var participants = AddCollection.ToList();

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                PopupHelper.ShowMessage(ZalreLia.Contanst.MessageDefault.NetworkDisconnect);
                return;
            }
            if (!Extensions.TokenEx.HasSessionToken())
            {
                MainWindow.Instance.OpenAlertTimeout();
                return;
            }

            // OK is disabled before closing, so a second click cannot start a second creation.
            OkBtn.IsEnabled = false;
            Topmost = false;
            Close();
            ZalreLia.Infrastructure.Threading.BackgroundThreadHelper.Start(new ThreadStart(() =>
            {
                try
                {
                    // Runs after this window has closed, so the result and any error popup are
                    // shown through the dispatcher against the main window.
                    var meetingResult = ZalreLia.Services.Meetings.ChannelMeetingService.CreateNewLimitedMeetingChannel(
                        MainWindow.Instance.ApiContext,
                        participants);

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ZalreLia.UI.Shared.MeetingCreationUi.ShowResult(
                            MainWindow.Instance,
                            meetingResult);
                    });

                }
                catch (Exception ex)
                {
                    ZalreLia.Infrastructure.Logging.ClsLog.Error(ex);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        //メッセージ：エラー
                        PopupHelper.ShowMessage(ZalreLia.Contanst.MessageDefault.CommonMessage);
                    });
                }
            }));

        }
    }
}
