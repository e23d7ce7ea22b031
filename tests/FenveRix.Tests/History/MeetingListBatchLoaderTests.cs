/*
 * Drives MeetingListBatchLoader.LoadAsync with a page function that returns prepared Result
 * values, so each test controls the answer for every limit and offset. Page builds those results
 * and marks them successful only for HTTP 200.
 */
using System.Net;
using ZalreLia.Models;
using ZalreLia.Services.Meetings;
using Xunit;

namespace FenveRix.Tests.History;

public class MeetingListBatchLoaderTests
{
    private static Task<Result<List<int>>> Page(HttpStatusCode status, List<int>? rows, string message = "")
        => Task.FromResult(new Result<List<int>> { Success = status == HttpStatusCode.OK, StatusCode = status, Data = rows!, Message = message });

    [Fact]
    public async Task LoadsAFirstSmallBatchThenFullBatchesUntilAShortPage()
    {
        var calls = new List<(int, int)>();
        int pendingCalls = 0;
        var result = await MeetingListBatchLoader.LoadAsync<List<int>, int>(
            (limit, offset) =>
            {
                calls.Add((limit, offset));
                return Page(HttpStatusCode.OK, offset switch
                {
                    0 => Enumerable.Range(1, 10).ToList(),
                    10 => Enumerable.Range(10, 200).ToList(), // 10 repeats the first batch
                    _ => [500]
                });
            },
            rows => rows, id => id, () => true, "no meetings", _ => pendingCalls++, firstBatchSize: 10);

        // The first batch uses firstBatchSize 10, and later batches use 200 from the running
        // offset. The 200 rows at offset 10 start with 10 again, so after that duplicate is
        // removed there are 10 + 199 + 1 = 210 rows. The one-row page at offset 210 ends the load.
        Assert.Equal([(10, 0), (200, 10), (200, 210)], calls);
        Assert.True(result.Success);
        Assert.Equal(210, result.Data.Count);
        Assert.Equal(result.Data.Count, result.Data.Distinct().Count());
        // The callback passed before firstBatchSize ran twice over the three pages.
        Assert.Equal(2, pendingCalls);
    }

    [Fact]
    public async Task EmptyAnswerEndsTheLoadButOtherErrorsFailIt()
    {
        var empty = await MeetingListBatchLoader.LoadAsync<List<int>, int>(
            (_, offset) => offset == 0 ? Page(HttpStatusCode.OK, Enumerable.Range(1, 200).ToList())
                                       : Page(HttpStatusCode.NotFound, null, "no meetings found"),
            rows => rows, id => id, () => true, "no meetings");
        // A 404 after a full first page ends the load as a success, keeping the 200 rows already
        // read.
        Assert.True(empty.Success);
        Assert.Equal(200, empty.Data.Count);

        var failed = await MeetingListBatchLoader.LoadAsync<List<int>, int>(
            (_, _) => Page(HttpStatusCode.InternalServerError, null, "boom"),
            rows => rows, id => id, () => true, "no meetings");
        Assert.False(failed.Success);
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);

        var superseded = await MeetingListBatchLoader.LoadAsync<List<int>, int>(
            (_, _) => Page(HttpStatusCode.OK, [1]), rows => rows, id => id, () => false, "no meetings");
        // When the last callback returns false, the loader returns null instead of a result.
        Assert.Null(superseded);
    }
}
