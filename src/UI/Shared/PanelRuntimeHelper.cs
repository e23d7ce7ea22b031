/*
 * What the board's meeting menu runs outside the board class. OpenMeetingReportWindowAsync makes
 * the report window of the board's meeting: after the AI quota, network and session checks it
 * loads the meeting's remarks, has the summary service write the meeting summary and hands back
 * the window holding it, counting one AI use. A refusal, a failure or a cancel from the loading
 * window tells the user why and gives null.
 */
using System.Net.NetworkInformation;
using ZalreLia.Contanst;
using ZalreLia.Controls;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Services.AI;

namespace ZalreLia.UI.Shared;

internal static class PanelRuntimeHelper
{
    public static async Task<MeetingReportWindow?> OpenMeetingReportWindowAsync(PanelStream panel)
    {
        var (isUsable, message, _) = AiUsageLimitService.Check();
        if (!isUsable)
        {
            AiUsageLimitUi.ShowLimitReachedAndDisableSummarization(panel, message);
            return null;
        }
        if (!NetworkInterface.GetIsNetworkAvailable())
        {
            PopupHelper.ShowMessage(MessageDefault.NetworkDisconnect, panel);
            return null;
        }
        if (!TokenEx.HasSessionToken())
        {
            MainWindow.Instance?.OpenAlertTimeout();
            return null;
        }
        var user = AppContext.User;
        if (user == null || MainWindow.Instance == null)
        {
            return null;
        }

        using var cancellation = new CancellationTokenSource();
        var loading = CLoading.CreateIndependent();
        loading.ShowLoading(panel, cancellation.Cancel);
        try
        {
            var remarks = await MeetingRecordService.FetchAsync(MainWindow.Instance.ApiContext, user.UserCode, user.Token, panel.MeetingId, cancellation.Token);
            var result = await ChatGPTManage.RequestSummaryResultAsync(remarks, cancellation.Token);
            // A result without text is explained by CompleteMeetingSummary and is not counted.
            if (!result.TryGetText(out var summary))
            {
                ChatGPTManage.CompleteMeetingSummary(result);
                return null;
            }
            AiUsageLimitService.Increment();
            return new MeetingReportWindow(panel, panel.MeetingName.Text, summary);
        }
        catch (OperationCanceledException)
        {
            PopupHelper.ShowMessage(MiniSummaryResult.Failed(MiniSummaryFailure.Canceled).UserMessage, panel);
            return null;
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            PopupHelper.ShowMessage(MiniSummaryResult.Failed(MiniSummaryFailure.ApiFailure).UserMessage, panel);
            return null;
        }
        finally
        {
            loading.HideImmediately();
            loading.Close();
        }
    }
}
