/*
 * Edits who may join a restricted meeting through a modal popup placed over the host panel. The
 * constructor seeds AddCollection with the panel's current participants and binds both lists.
 * Search posts the typed word on a background thread and refills SearchCollection through the
 * dispatcher. The + and − buttons each send a one-person add or remove request at once and, only
 * when the server refuses nobody, change AddCollection and copy it into the panel's
 * limit_participants. ClickOkHandle instead diffs the list against default_users and sends the
 * differences as batched add and remove requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using Newtonsoft.Json;
using ZalreLia.Models;
using System.Collections.ObjectModel;
using ZalreLia.Infrastructure.Threading;
using ZalreLia.Services.Authentication;
using ZalreLia.UI.Shared;

namespace ZalreLia.Controls
{
    public partial class CLimitedAddParticipants : CPopupWindowBase, IDisposable
    {
        /// <summary>
        /// When the panel is too short to center the 480-high border, the constructor places the
        /// dialog this many units below the panel's top instead.
        /// </summary>
        private readonly double PANEL_TOP_OFFSET = 40;

        public string meetingId { get; set; }

        /// <summary>
        /// Search word read by the background search request. It is copied here from the TextBox on
        /// the UI thread, so the worker never touches the control.
        /// </summary>
        private string mail;

        #region Fields
        /// <summary>
        /// Flipped once by Dispose(bool) under a lock; repeat calls return early.
        /// </summary>
        private bool mIsDisposed;
        /// <summary>
        /// Source of the left list; each successful search clears it and refills it with fresh
        /// SearchedUser objects.
        /// </summary>
        ObservableCollection<CLimitedNewMeeting.SearchedUser> SearchCollection = new ObservableCollection<CLimitedNewMeeting.SearchedUser>();
        /// <summary>
        /// Source of the right list. Every add and remove in the shown code goes through
        /// Dispatcher.Invoke, because the bound ListView observes its change notifications.
        /// </summary>
        ObservableCollection<CLimitedNewMeeting.SearchedUser> AddCollection = new ObservableCollection<CLimitedNewMeeting.SearchedUser>();
        /// <summary>
        /// Host panel: it supplies the position, the MeetingId sent in every request, and it
        /// receives the updated limit_participants.
        /// </summary>
        PanelStream panelStream;

        /// <summary>
        /// Set just before the dialog closes itself, so the Deactivated event raised while closing
        /// does not call CloseOnDeactivated as well; DeactivatedHandle clears it every time.
        /// </summary>
        bool isHandling;
        /// <summary>
        /// Baseline participant list as it was passed in, kept by reference; ClickOkHandle diffs
        /// against it and looks up refused removals in it.
        /// </summary>
        List<CLimitedNewMeeting.SearchedUser> default_users;
        /// <summary>
        /// Value returned by Show. Being static, it is shared by every instance of this dialog.
        /// </summary>
        private static System.Windows.Forms.DialogResult result = System.Windows.Forms.DialogResult.No;

        /// <summary>
        /// Guards the + and − buttons so a second change request is refused while one is pending;
        /// each worker clears it in its finally block.
        /// </summary>
        private bool isProcessing = false;
        #endregion

        #region Constructor
        public CLimitedAddParticipants(PanelStream window, bool isTopmost, List<CLimitedNewMeeting.SearchedUser> users) : base(window, isTopmost)
        {
            InitializeComponent();
            ShowInTaskbar = false;
            panelStream = window;
            mIsDisposed = false;
            double top = 0;
            double left = 0;
            double width = PopupWindowBorder.Width;
            double height = PopupWindowBorder.Height;
            // Positioning happens only when parent is non-null; otherwise top and left stay 0.
            // Example: RealTop 100 and ActualHeight 600 give 600 − 40 = 560 > 480, so top = 100 +
            // 300 − 240 = 160. ActualHeight 500 gives 460, which is not greater than 480, so top =
            // 100 + 40 = 140. RealLeft 50 and ActualWidth 1000 give left = 50 + 500 − 280 = 270.
            if (parent != null)
            {
                if (panelStream.ActualHeight - PANEL_TOP_OFFSET > PopupWindowBorder.Height)
                {
                    top = window.RealTop + window.ActualHeight / 2 - PopupWindowBorder.Height / 2;
                }
                else
                {
                    top = window.RealTop + PANEL_TOP_OFFSET;
                }
                left = window.RealLeft + window.ActualWidth / 2 - PopupWindowBorder.Width / 2;
            }
            SetWindowSizeAndPositionNoParent(top, left, width, height);
            // Only references are copied, so AddCollection and default_users start out holding the
            // very same SearchedUser instances.
            default_users = users;

            users.ForEach(it => {
				AddCollection.Add(it);
			 });
            // The XAML binds ItemsSource to {Binding}, so each list shows the collection itself
            // and follows its change notifications.
            SearchListView.DataContext = SearchCollection;
            AddListView.DataContext = AddCollection;
            // Keep the primary board behind dialogs.
            MainWindow.Instance?.LowerPrimaryBoardForDialog();
        }
        #endregion

        #region Destructor
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases nothing; it only marks the instance disposed once. The lock keeps two
        /// concurrent calls from both passing the check.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            lock (this)
            {
                if (mIsDisposed)
                {
                    return;
                }
                mIsDisposed = true;
            }
        }
        #endregion

        #region User-defined method
        /// <summary>
        /// Prefers Name, then Mail, then the fallback. Example: Name "" and Mail "a@x" give "a@x";
        /// a null participant gives the fallback unchanged.
        /// </summary>
        private static string GetParticipantDisplayName(CLimitedNewMeeting.SearchedUser participant, string fallback)
        {
            if (participant != null)
            {
                if (!string.IsNullOrWhiteSpace(participant.Name))
                {
                    return participant.Name;
                }
                if (!string.IsNullOrWhiteSpace(participant.Mail))
                {
                    return participant.Mail;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Drops null users and blank mails and removes duplicates, keeping first-seen order.
        /// Example: [a, null, a, blank] gives ["a"]; a null input gives an empty list.
        /// </summary>
        private static List<string> GetParticipantMails(IEnumerable<CLimitedNewMeeting.SearchedUser> users)
        {
            if (users == null)
            {
                return new List<string>();
            }
            return users
                .Where(it => it != null && !string.IsNullOrWhiteSpace(it.Mail))
                .Select(it => it.Mail)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Produces {"meeting_id":…,"add_participants":[…]}; a user without a mail simply leaves
        /// the array shorter, possibly empty.
        /// </summary>
        private static string CreateAddParticipantsJsonBody(string meetingId, IEnumerable<CLimitedNewMeeting.SearchedUser> users)
        {
            return JsonConvert.SerializeObject(new
            {
                meeting_id = meetingId,
                add_participants = GetParticipantMails(users)
            });
        }

        /// <summary>
        /// Same shape as the add body, with the mails under remove_participants.
        /// </summary>
        private static string CreateRemoveParticipantsJsonBody(string meetingId, IEnumerable<CLimitedNewMeeting.SearchedUser> users)
        {
            return JsonConvert.SerializeObject(new
            {
                meeting_id = meetingId,
                remove_participants = GetParticipantMails(users)
            });
        }

        /// <summary>
        /// Lowers the primary board first, then blocks in ShowDialog until the dialog closes.
        /// </summary>
        public void ShowSetting()
        {
            MainWindow.Instance?.LowerPrimaryBoardForDialog();
            ShowDialog();
        }

        /// <summary>
        /// Pre-fills both the search box and the mail field before showing, so a later search sends
        /// this text unless the user edits it. Returns the static result once the dialog has
        /// closed.
        /// </summary>
        public System.Windows.Forms.DialogResult Show(string mail, string groupid)
        {
            searchMail.Text = mail;
            this.mail = mail;
            MainWindow.Instance?.LowerPrimaryBoardForDialog();
            ShowDialog();
            return result;
        }
        #endregion

        #region Event
        /// <summary>
        /// Search-user click handler. Runs the API call on a background
        /// thread.
        /// </summary>
        private void SearchBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // All checks run on the UI thread before any worker starts; failing any of them
                // returns without a request.
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                    return;
                }
                if (!TokenEx.HasSessionToken())
                {
                    MainWindow.Instance.OpenAlertTimeout();
                    return;
                }
                // Only the exact empty string stops here; whitespace-only text is still sent as
                // the search word.
                if (searchMail.Text == "")
                {
                    return;
                }
                mail = searchMail.Text.ToString();
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
                // Exceptions from the checks are logged and the spinner is hidden at once, without
                // waiting for its animation.
                CLoading.Spinner.HideImmediately();
                return;
            }

            BackgroundThreadHelper.Start(() =>
            {
                try
                {
                    var headers = AuthenticatedRequestHeaders.Create(AppContext.User);
                    // Passes a key-value template for group_code and word, with the user's group
                    // code and the captured search word as its arguments.
                    var httpResponse = MainWindow.Instance.ApiContext.SearchUserCommonVersion
                        .PostWithHeaderCall(headers,
                            "\"group_code\":\"{0}\",\"word\":\"{1}\"",
                            AppContext.User.GroupCode, mail);
                    // A 200 response with null Data leaves the previous results on screen.
                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        // Mutate the modal's own collection on the UI dispatcher.
                        if (httpResponse.Data != null)
                        {
                            var userList = httpResponse.Data.users;
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                // Clearing first makes each search replace the earlier results
                                // rather than append to them.
                                SearchCollection.Clear();
                                if (userList.Count != 0)
                                {
                                    userList.ForEach(it =>
                                    {
                                        CLimitedNewMeeting.SearchedUser user = new CLimitedNewMeeting.SearchedUser()
                                        {
                                            Mail = it.email,
                                            Name = it.name
                                        };
                                        SearchCollection.Add(user);
                                    });
                                }
                                else
                                {
                                    // With no hits, a single placeholder is shown whose Mail holds
                                    // the message and whose Name is empty, so the text appears on
                                    // the mail line.
                                    CLimitedNewMeeting.SearchedUser user = new CLimitedNewMeeting.SearchedUser()
                                    {
                                        Mail = Properties.Resources.NoMatchingUsersFound,
                                        Name = ""
                                    };
                                    SearchCollection.Add(user);
                                }
                            });
                        }
                    }
                    else if (httpResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        UI.Shared.PopupHelper.ShowProxyAuthenticationRequiredMessage();
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            // The error body is parsed as APIErrResponse, one pair of surrounding
                            // quotes is stripped, and a ※ mark is ensured. Example: "\"Bad word\""
                            // becomes "Bad word", then "※Bad word"; text already starting with ※
                            // is left as is.
                            string strErrMsg = JsonConvert
                                .DeserializeObject<APIErrResponse>(httpResponse.Message)
                                .error_discription;
                            if (strErrMsg.StartsWith("\"") && strErrMsg.EndsWith("\""))
                            {
                                strErrMsg = strErrMsg.Substring(1, strErrMsg.Length - 2);
                            }
                            if (!strErrMsg.StartsWith("※"))
                            {
                                strErrMsg = "※" + strErrMsg;
                            }
                            var CAlertMsg = new CAlertMsg(MainWindow.Instance?.GetPrimaryBoardDialogOwner(), this)
                            {
                                txtMessage =
                                {
                                    Text = strErrMsg
                                }
                            };
                            // Dispatcher.Invoke is synchronous, so the worker thread waits here
                            // until the user closes the alert.
                            CAlertMsg.ShowDialog();
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Worker failures are only logged; the user sees no message for them.
                    ClsLog.Error(ex);
                }
            });
        }

        private void AddBtn_Click(object sender, RoutedEventArgs e)
        {
            if (SearchListView.SelectedItem == null)
            {
                // The click already runs on the UI thread, so this Invoke runs the message inline.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PopupHelper.ShowMessage(Properties.Resources.SelectTargetUser, this);
                });
                return;
            }

            CLimitedNewMeeting.SearchedUser sel = (CLimitedNewMeeting.SearchedUser)SearchListView.SelectedItem;
            // The selection and duplicate checks come before the busy check, so neither case ever
            // starts a request.
            if (AddCollection.Contains(sel))
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PopupHelper.ShowMessage(Properties.Resources.UserAlreadyParticipating, this);
                });
                return;
            }

            //User hasn't registered for the meeting
            if (isProcessing)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PopupHelper.ShowMessage(Properties.Resources.ProcessingPleaseRetry, this);
                });
                return;
            }
            else
            {
                // Set on the UI thread before the worker starts, so a rapid second click on + or −
                // already sees it.
                isProcessing = true;
                BackgroundThreadHelper.Start(() =>
                {
                    try
                    {
                        var headers = AuthenticatedRequestHeaders.Create(AppContext.User);
                        var expectedStatusCodes = new List<HttpStatusCode> { HttpStatusCode.OK };
                        // Sends one user. Example: meeting M and sel.Mail "a@x" give
                        // {"meeting_id":"M","add_participants":["a@x"]}.
                        var httpResponse = MainWindow.Instance.ApiContext.AddLimitedMeetingUser
                            .PostWithHeaderCall(headers, expectedStatusCodes, CreateAddParticipantsJsonBody(panelStream.MeetingId, new[] { sel }));
                        if (httpResponse.StatusCode == HttpStatusCode.OK)
                        {
                            var meetingData = httpResponse.Data;
                            var refusalParticipants = meetingData.refusal_participants;
                            // Any refusal leaves AddCollection unchanged and names the selected
                            // user in the message.
                            if (refusalParticipants.Count != 0)
                            {
                                string mess = string.Format(Properties.Resources.UnableToAddUser, sel.Name);
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    PopupHelper.ShowMessage(mess, this);
                                });
                            }
                            else
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    AddCollection.Add(sel);
                                });
                                // Runs after the synchronous Invoke has returned, so the snapshot
                                // already contains sel.
                                panelStream.limit_participants = AddCollection.ToList();
                            }
                        }
                        else if (httpResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            UI.Shared.PopupHelper.ShowProxyAuthenticationRequiredMessage();
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                string strErrMsg = JsonConvert.DeserializeObject<APIErrResponse>(httpResponse.Message).error_discription;
                                if (strErrMsg.StartsWith("\"") && strErrMsg.EndsWith("\""))
                                {
                                    strErrMsg = strErrMsg.Substring(1, strErrMsg.Length - 2);
                                }
                                if (!strErrMsg.StartsWith("※"))
                                {
                                    strErrMsg = "※" + strErrMsg;
                                }
                                var CAlertMsg = new CAlertMsg(MainWindow.Instance?.GetPrimaryBoardDialogOwner(), this)
                                {
                                    txtMessage =
                                    {
                                        Text = strErrMsg
                                    }
                                };
                                CAlertMsg.ShowDialog();
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        ClsLog.Error(ex);
                    }
                    finally
                    {
                        // Cleared on every outcome, including proxy errors and exceptions, so the
                        // buttons never stay locked.
                        isProcessing = false;
                    }
                });
            }
        }

        /// <summary>
        /// Runs its checks in this order: selection, busy flag, then host role.
        /// </summary>
        private void SubtractBtn_Click(object sender, RoutedEventArgs e)
        {
            if (AddListView.SelectedItem == null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PopupHelper.ShowMessage(Properties.Resources.SelectTargetUser, this);
                });
                return;
            }

            if (isProcessing)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PopupHelper.ShowMessage(Properties.Resources.ProcessingPleaseRetry, this);
                });
                return;
            }

            CLimitedNewMeeting.SearchedUser sel = (CLimitedNewMeeting.SearchedUser)AddListView.SelectedItem;
            // A participant whose Role is exactly "host" (case-sensitive) is never sent for
            // removal.
            if (sel.Role == "host")
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PopupHelper.ShowMessage(Properties.Resources.OrganizerCannotBeRemoved, this);
                });
                return;
            }

            //Data processing of exclusion for which the user will be exclude from the meeting
            isProcessing = true;
            BackgroundThreadHelper.Start(() =>
            {
                try
                {
                    var headers = AuthenticatedRequestHeaders.Create(AppContext.User);
                    var expectedStatusCodes = new List<HttpStatusCode> { HttpStatusCode.OK };
                    // Sends one user under remove_participants, in the same shape as the add
                    // request.
                    var httpResponse = MainWindow.Instance.ApiContext.RemoveLimitedMeetingUser
                        .PostWithHeaderCall(headers, expectedStatusCodes, CreateRemoveParticipantsJsonBody(panelStream.MeetingId, new[] { sel }));
                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        var meetingData = httpResponse.Data;
                        var notRemoveParticipants = meetingData.not_remove_participants;
                        // A non-empty not_remove_participants keeps the user in the list and names
                        // them in the message.
                        if (notRemoveParticipants.Count != 0)
                        {
                            string mess = string.Format(Properties.Resources.UnableToRemoveUser, sel.Name);
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                PopupHelper.ShowMessage(mess, this);
                            });
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                AddCollection.Remove(sel);
                            });
                            // The snapshot is taken after the Invoke has removed sel, so the panel
                            // gets the list without them.
                            panelStream.limit_participants = AddCollection.ToList();
                        }
                    }
                    else if (httpResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        UI.Shared.PopupHelper.ShowProxyAuthenticationRequiredMessage();
                    }
                    else
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            string strErrMsg = JsonConvert.DeserializeObject<APIErrResponse>(httpResponse.Message).error_discription;
                            if (strErrMsg.StartsWith("\"") && strErrMsg.EndsWith("\""))
                            {
                                strErrMsg = strErrMsg.Substring(1, strErrMsg.Length - 2);
                            }
                            if (!strErrMsg.StartsWith("※"))
                            {
                                strErrMsg = "※" + strErrMsg;
                            }
                            var CAlertMsg = new CAlertMsg(MainWindow.Instance?.GetPrimaryBoardDialogOwner(), this, true)
                            {
                                txtMessage =
                                {
                                    Text = strErrMsg
                                }
                            };
                            CAlertMsg.ShowDialog();
                        });
                    }
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
                finally
                {
                    isProcessing = false;
                }
            }
            );
        }

        /// <summary>
        /// Each + and − change has already been sent to the server, so closing does not undo it.
        /// isHandling is set before Close so the resulting deactivation does not trigger a second
        /// close.
        /// </summary>
        private void ClickCancelHandle(object sender, RoutedEventArgs e)
        {
            isHandling = true;
            MainWindow.Instance?.RestorePrimaryBoardTopmostAfterDialog();
            Close();
        }

        /// <summary>
        /// Diffs the current list against the baseline. Example: default [A,B] and list [A,C] give
        /// add [C] and remove [B]. Except compares with SearchedUser's default equality and also
        /// drops duplicates.
        /// </summary>
        private void ClickOkHandle(object sender, RoutedEventArgs e)
        {
            isHandling = true;
            List<CLimitedNewMeeting.SearchedUser> participants = AddCollection.ToList();
            List<CLimitedNewMeeting.SearchedUser> add_list = participants
                .Except(default_users)
                .ToList();
            List<CLimitedNewMeeting.SearchedUser> remove_list = default_users
                .Except(participants)
                .ToList();

            // The diff is computed before these checks, but nothing is sent when either check
            // fails.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect);
                return;
            }
            if (!TokenEx.HasSessionToken())
            {
                MainWindow.Instance.OpenAlertTimeout();
                return;
            }

            BackgroundThreadHelper.Start(() =>
            {
                try
                {
                    // Additions go first, then removals; both adjust the local participants copy
                    // so that the list finally handed to the panel matches what the server
                    // accepted.
                    if (add_list.Count() != 0)
                    {
                        var headers = AuthenticatedRequestHeaders.Create(AppContext.User);
                        var expectedStatusCodes = new List<HttpStatusCode> { HttpStatusCode.OK };
                        var httpResponse = MainWindow.Instance.ApiContext.AddLimitedMeetingUser
                            .PostWithHeaderCall(headers, expectedStatusCodes, CreateAddParticipantsJsonBody(panelStream.MeetingId, add_list));
                        if (httpResponse.StatusCode == HttpStatusCode.OK)
                        {
                            var meetingData = httpResponse.Data;
                            // A missing Data or a missing refusal list counts as no refusals.
                            var refusalParticipants = meetingData?.refusal_participants ?? new List<string>();
                            if (refusalParticipants.Count != 0)
                            {
                                // Names are appended each followed by a comma, and the last comma
                                // is then trimmed. Example: base + "Carol,Dan," gives base +
                                // "Carol,Dan".
                                string mess = Properties.Resources.UnableToAddFollowingUser;
                                refusalParticipants.ForEach(x =>
                                {
                                    // Refusals are matched back to users by mail. A refused user
                                    // is dropped from participants, so the panel never receives
                                    // someone the server would not add.
                                    var participant = participants.Find(it => it.Mail == x);
                                    var displayName = GetParticipantDisplayName(participant, x);
                                    if (!string.IsNullOrWhiteSpace(displayName))
                                    {
                                        mess = mess + displayName + ",";
                                    }
                                    if (participant != null)
                                    {
                                        participants.Remove(participant);
                                    }
                                });
                                mess = mess.TrimEnd(',');
                                PopupHelper.ShowMessage(mess);
                            }
                        }
                        else if (httpResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            UI.Shared.PopupHelper.ShowProxyAuthenticationRequiredMessage();
                            // Returning here skips the removal request and leaves
                            // panelStream.limit_participants as it was.
                            return;
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                string strErrMsg = JsonConvert.DeserializeObject<APIErrResponse>(httpResponse.Message).error_discription;
                                if (strErrMsg.StartsWith("\"") && strErrMsg.EndsWith("\""))
                                {
                                    strErrMsg = strErrMsg.Substring(1, strErrMsg.Length - 2);
                                }
                                if (!strErrMsg.StartsWith("※"))
                                {
                                    strErrMsg = "※" + strErrMsg;
                                }
                            });
                        }
                    }
                    if (remove_list.Count() != 0)
                    {
                        var headers = AuthenticatedRequestHeaders.Create(AppContext.User);
                        var expectedStatusCodes = new List<HttpStatusCode> { HttpStatusCode.OK };
                        var httpResponse = MainWindow.Instance.ApiContext.RemoveLimitedMeetingUser
                            .PostWithHeaderCall(headers, expectedStatusCodes, CreateRemoveParticipantsJsonBody(panelStream.MeetingId, remove_list));
                        if (httpResponse.StatusCode == HttpStatusCode.OK)
                        {
                            var meetingData = httpResponse.Data;
                            var notRemoveParticipants = meetingData?.not_remove_participants ?? new List<string>();
                            if (notRemoveParticipants.Count != 0)
                            {
                                string mess = Properties.Resources.UnableToExcludeFollowingUser;
                                notRemoveParticipants.ForEach(x =>
                                {
                                    // Looked up in default_users, because users being removed are
                                    // no longer in participants.
                                    var participant = default_users.Find(it => it.Mail == x);
                                    var displayName = GetParticipantDisplayName(participant, x);
                                    if (!string.IsNullOrWhiteSpace(displayName))
                                    {
                                        mess = mess + displayName + ",";
                                    }
                                    if (participant != null)
                                    {
                                        // Users the server would not remove are put back. Example:
                                        // remove [B] refused for B turns participants [A,C] into
                                        // [A,C,B].
                                        participants.Add(participant);
                                    }
                                });
                                mess = mess.TrimEnd(',');
                                PopupHelper.ShowMessage(mess);
                            }
                        }
                        else if (httpResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                        {
                            UI.Shared.PopupHelper.ShowProxyAuthenticationRequiredMessage();
                            // As in the add branch, returning skips the final assignment to the
                            // panel.
                            return;
                        }
                        else
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                string strErrMsg = JsonConvert.DeserializeObject<APIErrResponse>(httpResponse.Message).error_discription;
                                if (strErrMsg.StartsWith("\"") && strErrMsg.EndsWith("\""))
                                {
                                    strErrMsg = strErrMsg.Substring(1, strErrMsg.Length - 2);
                                }
                                if (!strErrMsg.StartsWith("※"))
                                {
                                    strErrMsg = "※" + strErrMsg;
                                }
                            });
                        }
                    }
                    // The panel receives this adjusted copy; the on-screen AddCollection is not
                    // changed by this path.
                    panelStream.limit_participants = participants;
                }
                catch (Exception ex)
                {
                    ClsLog.Error(ex);
                }
            });
            
            // Runs on the UI thread right after the worker starts, not after its requests finish.
            panelStream.Topmost = true;
        }

        /// <summary>
        /// Closes the dialog when it loses activation while visible, unless a button has already
        /// started closing it. The flag is reset after every deactivation, so it suppresses only
        /// one event.
        /// </summary>
        private void DeactivatedHandle(object sender, EventArgs e)
        {
            if (!isHandling)
            {
                if (IsVisible == true)
                {
                    CloseOnDeactivated();
                }
            }
            isHandling = false;
        }
        #endregion
    }
}
