/*
 * Pages through a meeting-list endpoint until a short or empty page arrives, merging the rows into
 * one list with no repeated identities. The caller supplies how to send a page (limit, offset),
 * how to take rows from a response, each row's int identity, and isCurrent. isCurrent is checked
 * before and after every request, so a superseded load returns null. moreBatchesPending receives
 * the partial list after each full page.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using ZalreLia.Models;

namespace ZalreLia.Services.Meetings
{
    internal static class MeetingListBatchLoader
    {
        internal const int BatchSize = 200;

        internal static async Task<Result<List<TMeeting>>> LoadAsync<TResponse, TMeeting>(
            Func<int, int, Task<Result<TResponse>>> send,
            Func<TResponse, List<TMeeting>> rows,
            Func<TMeeting, int> identity,
            Func<bool> isCurrent,
            string emptyMessage,
            Action<List<TMeeting>> moreBatchesPending = null,
            int firstBatchSize = BatchSize)
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(firstBatchSize);
            var meetings = new List<TMeeting>();
            var seen = new HashSet<int>();
            int offset = 0;
            while (true)
            {
                if (!isCurrent()) return null;
                // Only the first request can use a different size. For example, firstBatchSize 50
                // gives limits 50, 200, 200 at offsets 0, 50, 250.
                int limit = offset == 0 ? firstBatchSize : BatchSize;
                Result<TResponse> response = await send(limit, offset);
                if (!isCurrent()) return null;
                if (response == null) throw new InvalidOperationException("No meeting response.");
                List<TMeeting> items = response.Success && response.StatusCode == HttpStatusCode.OK && response.Data != null
                    ? rows(response.Data)
                    : null;
                // A message containing emptyMessage under OK, 400 or 404 means there are no more
                // meetings rather than an error. The load then ends successfully with the rows
                // gathered so far.
                bool trueEmpty = (response.StatusCode == HttpStatusCode.OK
                                  || response.StatusCode == HttpStatusCode.BadRequest
                                  || response.StatusCode == HttpStatusCode.NotFound)
                    && (response.Message ?? string.Empty).Contains(emptyMessage);
                if (items == null && !trueEmpty)
                {
                    return new Result<List<TMeeting>>
                    {
                        Success = false,
                        StatusCode = response.StatusCode,
                        Message = response.Message
                    };
                }
                if (items != null)
                {
                    int before = meetings.Count;
                    foreach (TMeeting meeting in items)
                        if (seen.Add(identity(meeting)))
                            meetings.Add(meeting);
                    // A full page that adds no new identity would repeat forever, so the loop
                    // throws instead.
                    if (items.Count >= limit && meetings.Count == before)
                        throw new InvalidOperationException("Meeting pagination made no progress.");
                }
                if (items == null || items.Count < limit)
                    return new Result<List<TMeeting>>
                    {
                        Success = true,
                        StatusCode = HttpStatusCode.OK,
                        Data = meetings
                    };
                moreBatchesPending?.Invoke(meetings);
                // The offset advances by rows received, not rows kept, and checked throws on int
                // overflow.
                offset = checked(offset + items.Count);
            }
        }
    }
}
