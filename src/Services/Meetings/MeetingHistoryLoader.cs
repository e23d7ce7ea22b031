/*
 * Loads one page of a meeting's history on a worker thread, in a fixed order: remarks, then
 * participants, then diarization only when the page has remarks. Every call must return OK, or the
 * whole load fails with a LoadException whose flag separates a proxy challenge from other errors.
 * The public LoadAsync binds the ApiContext endpoints, while the internal overload takes the three
 * calls as delegates and checks the token between steps.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZalreLia.Contanst;
using ZalreLia.Extensions;
using ZalreLia.Models;
using ZalreLia.Services.Authentication;

namespace ZalreLia.Services.Meetings
{
    internal static class MeetingHistoryLoader
    {
        internal sealed class Snapshot
        {
            public List<GetRemarkListModel.Message> Remarks { get; set; }
            public ParticipantsMeetingCommonModel Participants { get; set; }
            public GetDiarizationModel Diarization { get; set; }
        }

        /// <summary>
        /// ProxyAuthenticationRequired is true only for a 407 response, and in that case the
        /// message is always the common message.
        /// </summary>
        internal sealed class LoadException : Exception
        {
            public bool ProxyAuthenticationRequired { get; }

            public LoadException(bool proxy, string message) : base(message) =>
                ProxyAuthenticationRequired = proxy;
        }

        /// <summary>
        /// meetingId is converted with ToInt for the two POST bodies but passed as a string to the
        /// participants GET. offset is sent as the page value.
        /// </summary>
        public static Task<Snapshot> LoadAsync(
            ApiContext api, string userCode, string accessToken,
            string meetingId, int offset, CancellationToken token)
        {
            Dictionary<string, string> headers = AuthenticatedRequestHeaders.Create(userCode, accessToken);
            return LoadAsync(
                () => api.GetRemarkListCommonVersion.PostWithHeaderCall(headers, "\"id\":{0},\"page\":{1}", meetingId.ToInt(), offset),
                () => api.ParticipantsMeetingCommonVersion.GetCall("{0}", meetingId),
                () => api.GetDiarization.PostWithHeaderCall(headers, "\"meeting_id\":\"{0}\"", meetingId.ToInt()),
                token);
        }

        /// <summary>
        /// The calls run one after another, so a failing remarks call stops the participants and
        /// diarization calls from running at all.
        /// </summary>
        internal static Task<Snapshot> LoadAsync(
            Func<Result<GetRemarkListModel>> remarks,
            Func<Result<ParticipantsMeetingCommonModel>> participants,
            Func<Result<GetDiarizationModel>> diarization,
            CancellationToken token) => Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                GetRemarkListModel remark = RequireSuccess(remarks(), token);
                token.ThrowIfCancellationRequested();
                ParticipantsMeetingCommonModel participant = RequireSuccess(participants(), token);
                var snapshot = new Snapshot
                {
                    Remarks = new List<GetRemarkListModel.Message>(remark?.data ?? new List<GetRemarkListModel.Message>()),
                    Participants = participant
                };
                // Reverses the copied list, not the response's own list. For example, server order
                // [m3, m2, m1] becomes [m1, m2, m3]; a null data list gives an empty page.
                snapshot.Remarks.Reverse();
                // An empty page skips diarization, which leaves Snapshot.Diarization null.
                if (snapshot.Remarks.Count > 0)
                {
                    token.ThrowIfCancellationRequested();
                    snapshot.Diarization = RequireSuccess(diarization(), token);
                }
                // A cancellation that arrives during the last call still discards the finished
                // snapshot.
                token.ThrowIfCancellationRequested();
                return snapshot;
            }, token);

        /// <summary>
        /// Returns Data or throws a LoadException. A 407 is checked first, then a null or non-OK
        /// response. The server message is used only when it is a known MessageDefault response
        /// message.
        /// </summary>
        private static T RequireSuccess<T>(Result<T> response, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (response?.StatusCode == System.Net.HttpStatusCode.ProxyAuthenticationRequired)
            {
                throw new LoadException(true, MessageDefault.CommonMessage);
            }
            if (response == null || response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                throw new LoadException(
                    false,
                    response != null && MessageDefault.ResponseMessages.Contains(response.Message)
                        ? response.Message
                        : MessageDefault.CommonMessage);
            }
            return response.Data;
        }
    }
}
