/*
 * Posts the join-meeting signal for the current user and reports failures in a popup. It returns
 * an empty string on success and after a proxy-authentication popup, and the string "exception"
 * for any other non-OK status.
 */
using System.Net;
using System.Windows;
using ZalreLia.Contanst;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.UI.Shared;

namespace ZalreLia.Extensions
{
    public static class ApiEx
    {
        public static string NotifyMeetingJoiningSignal(this ApiContext apiContext, string meetingId)
        {
            var args = new object[] { AppContext.User.UserCode, meetingId };
            // The format string is the request body with placeholders, filled from args in order:
            // user code, then meeting id.
            var httpResponse = apiContext.JoinMeetingDetailCommonVersion.PostCall("\"user_code\":\"{0}\",\"meeting_id\":\"{1}\"", args);

            // 407👈会議参加時エラー
            if (httpResponse.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
            {
                PopupHelper.ShowProxyAuthenticationRequiredMessage();
                return "";
            }
            if (httpResponse.StatusCode != HttpStatusCode.OK)
            {
                // Dispatcher.Invoke runs the logging and the popup on the UI thread and blocks
                // until both finish.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    ClsLog.Info("API - " + httpResponse.StatusCode.ToString() + " - " + httpResponse.Message);
                    var errorMessage = MessageDefault.CommonMessage;
                    // The server message is shown only when it is one of the known response
                    // messages. A message about a missing or ended meeting is replaced by the
                    // localized resource text.
                    if (MessageDefault.ResponseMessages.Contains(httpResponse.Message))
                    {
                        errorMessage = httpResponse.Message;
                    }
                    if (httpResponse.Message.Contains("対象の会議が存在しない、または、終了しています。"))
                    {
                        errorMessage = Resources.MeetingNotExistOrEnded;
                    }
                    PopupHelper.ShowMessage(errorMessage);
                });
                return "exception";
            }

            return "";
        }
    }
}
