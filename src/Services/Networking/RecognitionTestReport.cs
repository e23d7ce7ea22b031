/*
 * Each latency property hands its selector to one shared median helper, so all three figures are
 * filtered and computed the same way.
 */
namespace ZalreLia.Services.Networking;

internal sealed record RecognitionTestReport(IReadOnlyList<RecognitionTestRound> Rounds)
{
    internal int SuccessCount => Rounds.Count(r => r.Failure == RecognitionTestFailure.None);
    internal double? ResponseMilliseconds => Median(r => r.ResponseMilliseconds);
    internal double? FirstMilliseconds => Median(r => r.FirstMilliseconds);
    internal double? FinalMilliseconds => Median(r => r.FinalMilliseconds);

    private double? Median(Func<RecognitionTestRound, double?> select)
    {
        // Rounds that succeeded but lack a value for this stage are dropped too, so each median
        // may rest on a different number of rounds.
        var successes = Rounds.Where(r => r.Failure == RecognitionTestFailure.None)
            .Select(select)
            .Where(v => v.HasValue)
            .Select(v => v!.Value)
            .OrderBy(v => v)
            .ToArray();
        // Null when no round qualifies, including an empty list.
        if (successes.Length == 0) return null;
        // Odd counts take the middle value; even counts average the two middle ones, e.g. [100,
        // 140, 200, 260] gives (140 + 200) / 2 = 170.
        return successes.Length % 2 == 1 ? successes[successes.Length / 2] : (successes[successes.Length / 2 - 1] + successes[successes.Length / 2]) / 2.0;
    }
}
