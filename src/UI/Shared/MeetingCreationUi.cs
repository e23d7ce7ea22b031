/*
 * Turns the meeting service's results into what the user sees. ShowResult opens the board of a
 * created (or already running) meeting, after telling about invitees the server refused, a
 * password that could not be set, or a proxy challenge; a failed creation shows its message or the
 * proxy prompt. ShowApiResult does the same for the other meeting requests and returns whether the
 * caller may go on with the value.
 */
using ZalreLia.Contanst;
using ZalreLia.Services.Meetings;

namespace ZalreLia.UI.Shared;

internal static class MeetingCreationUi
{
    public static void ShowResult(MainWindow mainWindow, ChannelMeetingCreationResult result)
    {
        if (!result.IsSuccess)
        {
            if (result.RequiresProxyAuthentication)
                PopupHelper.ShowProxyAuthenticationRequiredMessage(mainWindow);
            else
                PopupHelper.ShowMessage(result.Message ?? MessageDefault.CommonMessage, mainWindow);
            return;
        }

        if (result.RefusedParticipantNames.Count > 0)
            PopupHelper.ShowMessage(string.Format(Properties.Resources.UnableToAddUser, string.Join(", ", result.RefusedParticipantNames)), mainWindow);
        if (result.RequiresProxyAuthentication)
            PopupHelper.ShowProxyAuthenticationRequiredMessage(mainWindow);
        else if (!string.IsNullOrEmpty(result.Message))
            PopupHelper.ShowMessage(result.Message, mainWindow);

        mainWindow.OpenStreamingPanel(result.MeetingId!, AppContext.User.UserCode, result.MeetingName!, result.OwnerUserCode!,
            result.Password ?? string.Empty, result.Participants.Count > 0 ? result.Participants.ToList() : null);
    }

    public static bool ShowApiResult<T>(ChannelMeetingApiResult<T> result)
    {
        if (result.IsSuccess)
            return true;
        if (result.RequiresProxyAuthentication)
            PopupHelper.ShowProxyAuthenticationRequiredMessage();
        else
            PopupHelper.ShowMessage(result.Message ?? MessageDefault.CommonMessage);
        return false;
    }
}
