/*
 * Content dialog that edits a meeting name and saves it to the server. ShowSettingAsync fills the
 * box, stores the id and awaits the presenter; only a Primary result counts as a change and brings
 * up a confirmation alert. SubmitAsync checks the network, the session and a non-empty name, posts
 * off the UI thread, and updates the panel title only on OK. Errors for an empty name, 400 or 422
 * show inline in Error, and other failures become notifications.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui.Controls;
using ZalreLia.Extensions;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.Services.Authentication;
using ZalreLia.UI.Dialogs.Common;
using ZalreLia.UI.Shared;

namespace ZalreLia.Controls;

/// <summary>
/// サーバー保存後に既存の明示ダイアログから表示内容を更新する。
/// </summary>
public partial class CChangeMeetingName : AsyncFormContentDialog
{
    private readonly PanelStream panelStream;
    /// <summary>
    /// Set by ShowSettingAsync before presenting and read by SubmitAsync when posting.
    /// </summary>
    private string meetingId;

    public CChangeMeetingName(ContentDialogHost dialogHost, PanelStream panelStream) : base(dialogHost)
    {
        this.panelStream = panelStream;
        InitializeComponent();
    }

    /// <summary>
    /// 保存要求を完了した場合だけtrueを返す。
    /// </summary>
    public async Task<bool> ShowSettingAsync(string name, string id)
    {
        MeetingName.Text = name;
        meetingId = id;
        Error.Visibility = Visibility.Collapsed;
        var result = await FormDialogPresenter.ShowAsync(this);
        // A dialog hidden with None, as on a missing session, is not Primary, so the result is
        // false.
        var changed = result == ContentDialogResult.Primary;
        if (changed)
        {
            var alert = new CAlertMsg(panelStream)
            {
                msgLogo = { Glyph = "\uE73E" },
                txtMessage = { Text = Properties.Resources.MeetingNameChanged }
            };
            alert.Show();
        }
        return changed;
    }

    protected override async Task<bool> SubmitAsync()
    {
        Error.Visibility = Visibility.Collapsed;
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            ShowNotification(Contanst.MessageDefault.NetworkDisconnect);
            return false;
        }
        if (!TokenEx.HasSessionToken())
        {
            // With no session token the dialog closes with None and the timeout alert opens
            // instead of posting.
            Hide(ContentDialogResult.None);
            MainWindow.Instance.OpenAlertTimeout();
            return false;
        }

        // Trimmed first, so a whitespace-only name counts as empty, and the trimmed text is both
        // sent and shown.
        var name = MeetingName.Text.Trim();
        if (name.Length == 0)
        {
            ShowError(Properties.Resources.EnterMeetingName);
            return false;
        }

        // Header creation and the post run on the thread pool, keeping the UI thread free while
        // awaiting.
        var response = await Task.Run(() =>
        {
            var headers = AuthenticatedRequestHeaders.Create(AppContext.User);
            // The template quotes the name and the model escapes it, e.g. Team "A" is sent as
            // "Team \"A\""; meetingId is passed unchanged.
            return MainWindow.Instance.ApiContext.ChangeMeetingNameCommonVersion
                .PostWithHeaderCall(headers, ZalreLia.Contanst.ApiConst.CommonVersion.Params.ChangeMeetingName,
                    new object[] { meetingId, name });
        });
        if (response.StatusCode == System.Net.HttpStatusCode.OK)
        {
            panelStream.MeetingName.Text = name;
            return true;
        }
        if (response.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired)
        {
            ZalreLia.UI.Shared.PopupHelper.ShowProxyAuthenticationRequiredMessage(NotificationOwner ?? panelStream);
            return false;
        }

        // The default text stays when the body is not valid JSON or has no error_discription;
        // parse errors are swallowed.
        var message = Properties.Resources.ChangeMeetingNameFailed;
        try
        {
            message = Newtonsoft.Json.JsonConvert
                .DeserializeObject<APIErrResponse>(response.Message)?.error_discription ?? message;
        }
        catch (Newtonsoft.Json.JsonException)
        {
        }
        // 400 and 422 are shown inline beside the field, and any other status goes to a
        // notification.
        if (response.StatusCode is System.Net.HttpStatusCode.BadRequest
            or System.Net.HttpStatusCode.UnprocessableEntity)
            ShowError(NormalizeError(message));
        else
            ShowNotification(NormalizeError(message));
        return false;
    }

    protected override void ShowUnexpectedError()
    {
        ShowNotification(Contanst.MessageDefault.CommonMessage);
    }

    private void ShowError(string message)
    {
        Error.Text = message;
        Error.Visibility = Visibility.Visible;
    }

    private static string NormalizeError(string message)
    {
        // Example: "\"Name taken\"" becomes Name taken and then ※Name taken; text already starting
        // with ※ is kept, and null gives just ※.
        var trimmed = (message ?? string.Empty).Trim('"');
        return trimmed.StartsWith("※") ? trimmed : "※" + trimmed;
    }
}
