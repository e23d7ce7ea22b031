/*
 * Creates a new meeting channel for the reception-mode user and makes sure it is a fresh one
 * rather than a meeting already in progress. When the service reports an existing meeting, the
 * coordinator joins that meeting over a websocket and sends a finish command. It then retries
 * creation up to five times, half a second apart, until it gets a new meeting. Before each step it
 * checks again that the same user object is still current and that reception mode is still active,
 * so a logout or a mode switch partway through ends with the common failure message.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Websocket.Client;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;
using ZalreLia.Network.Clients;
using ZalreLia.Services.Meetings;
using ZalreLia.Services.Networking;

namespace ZalreLia.Features.TransparentConversation.Meetings;

internal sealed class FreshMeetingCoordinator
{
    /// <summary>
    /// Wait before each re-create attempt. Five attempts add up to about 2.5 seconds of waiting,
    /// plus the time of the calls.
    /// </summary>
    private static readonly TimeSpan CreateRetryDelay = TimeSpan.FromMilliseconds(500);
    private const int CreateRetryCount = 5;
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan FinishTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Returns the first result that is either a failure or a new meeting. An existing meeting
    /// triggers the finish-and-retry path, and if the meeting is still reported after every
    /// attempt, the method returns a failure.
    /// </summary>
    public async Task<ChannelMeetingCreationResult> CreateAsync(ApiContext apiContext)
    {
        ApplicationModePolicy.RequireActive(AppContext.User, ApplicationStartupMode.Reception);
        // Captured so that later checks compare by reference. If a re-login replaces
        // AppContext.User with another object, the flow aborts even when it is the same account.
        var ownerUser = AppContext.User;
        var result = ChannelMeetingService.CreateNewMeetingChannel(apiContext, false);
        if (!result.IsSuccess || !result.IsExistingMeeting)
        {
            return result;
        }

        ClsLog.Info($"TransparentConversation[fresh-meeting] finishing existing meeting='{result.MeetingId}'");
        if (!await FinishExistingMeetingAsync(result.MeetingId, ownerUser))
        {
            return ChannelMeetingCreationResult.Failure(MessageDefault.CommonMessage, false);
        }

        for (var retry = 0; retry < CreateRetryCount; retry++)
        {
            await Task.Delay(CreateRetryDelay);
            if (!ReferenceEquals(ownerUser, AppContext.User) || !ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Reception))
            {
                return ChannelMeetingCreationResult.Failure(MessageDefault.CommonMessage, false);
            }

            result = ChannelMeetingService.CreateNewMeetingChannel(apiContext, false);
            if (!result.IsSuccess || !result.IsExistingMeeting)
            {
                return result;
            }
        }

        ClsLog.Warn($"TransparentConversation[fresh-meeting] existing meeting remained meeting='{result.MeetingId}'");
        return ChannelMeetingCreationResult.Failure(MessageDefault.CommonMessage, false);
    }

    private static async Task<bool> FinishExistingMeetingAsync(string meetingId, UserInfo ownerUser)
    {
        // Evaluated again after each await, because the user or the mode can change while the
        // socket work is suspended.
        bool IsCurrentOwner() => ReferenceEquals(ownerUser, AppContext.User) &&
                                 ApplicationModePolicy.IsActive(ownerUser, ApplicationStartupMode.Reception);
        if (!IsCurrentOwner() || string.IsNullOrWhiteSpace(meetingId) || string.IsNullOrWhiteSpace(ownerUser.UserCode))
        {
            return false;
        }

        // RunContinuationsAsynchronously keeps the awaiting code from running inline on the
        // websocket callback thread when TrySetResult fires.
        var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var finished = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        WebsocketClient? socket = null;
        try
        {
            var websocketUrl = MeetingWebSocketUrlResolver.Resolve(
                ownerUser.Version,
                ownerUser.isUseWSHttps,
                meetingId,
                ownerUser.UserCode);

            socket = MeetingWebSocketClientFactory.Create(
                websocketUrl,
                response =>
                {
                    // Any incoming text that contains finish_meeting, in any letter case,
                    // completes the finish wait. TrySetResult ignores later repeats.
                    if (!string.IsNullOrEmpty(response?.Text) &&
                        response.Text.IndexOf("finish_meeting", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        finished.TrySetResult(true);
                    }
                },
                _ => connected.TrySetResult(true),
                _ => { },
                ex => ClsLog.Error($"TransparentConversation[fresh-meeting] websocket error: {ex}"));

            await socket.Start();
            if (await Task.WhenAny(connected.Task, Task.Delay(ConnectTimeout)) != connected.Task)
            {
                return false;
            }

            if (!IsCurrentOwner())
            {
                return false;
            }

            // The client joins the meeting first, then sends the finish request inside it.
            socket.Send(socket.ConnectMeeting());
            await Task.Delay(300);
            if (!IsCurrentOwner())
            {
                return false;
            }

            socket.Send(WebSocketEx.FinishMeeting());
            // A timeout here is only logged and the method still returns true. The retry loop in
            // CreateAsync then detects whether the meeting really ended.
            if (await Task.WhenAny(finished.Task, Task.Delay(FinishTimeout)) != finished.Task)
            {
                ClsLog.Warn($"TransparentConversation[fresh-meeting] finish response timed out meeting='{meetingId}'");
            }

            return true;
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
            return false;
        }
        finally
        {
            if (socket != null)
            {
                // Reconnection is switched off before stopping, so the client does not reopen the
                // connection. Stop is only called while the client runs, and its errors are logged
                // at info level, so Dispose is always reached.
                socket.IsReconnectionEnabled = false;
                try
                {
                    if (socket.IsRunning)
                    {
                        await socket.Stop(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, string.Empty);
                    }
                }
                catch (Exception ex)
                {
                    ClsLog.Info("TransparentConversation[fresh-meeting] websocket stop skipped: " + ex.Message);
                }
                socket.Dispose();
            }
        }
    }
}
