/*
 * Checks ReceivedRemarkUpdate.Parse on incoming edit JSON, and the PendingRemarkUpdates buffer
 * that holds updates by remark id until Take claims them.
 */
using Newtonsoft.Json.Linq;
using ZalreLia.Services.Meetings;
using Xunit;

namespace FenveRix.Tests.History;

public class RemarkUpdateTests
{
    private static ReceivedRemarkUpdate? Parse(string json, bool translation) => ReceivedRemarkUpdate.Parse(JObject.Parse(json), translation);

    [Fact]
    public void ParseReadsEditsAndRejectsBadIdsBlankTranslationsAndOddLanguages()
    {
        // The id arrives as the string 12 under remark_id, and gpt_edit arrives as the string
        // true; both are converted. Empty contents are accepted for a source edit.
        Assert.Equal(new ReceivedRemarkUpdate(12, "u-1", "", "", false, true),
            Parse("""{"remark_id":"12","contents":"","remark_uuid":"u-1","gpt_edit":"true"}""", false));
        Assert.Null(Parse("""{"remarkId":-3,"contents":"x"}""", false));
        Assert.Null(Parse("""{"remarkId":3,"text":"  "}""", true));
        Assert.Null(Parse("""{"remarkId":3,"contents":"x","language":5}""", false));
    }

    [Fact]
    public void PendingUpdatesKeepTheLatestPerKeyAndHandSourceEditsFirst()
    {
        var pending = new PendingRemarkUpdates();
        pending.Remember(new(5, null!, "en", "hello", true, false));
        pending.Remember(new(5, null!, "", "first", false, false));
        pending.Remember(new(5, null!, "", "second", false, false));
        pending.Remember(new(6, null!, "", "other", false, false));

        // For remark 5, the later of two source edits replaces the earlier one and comes before
        // the translation. Take removes what it returns, so a second call comes back empty.
        Assert.Equal(["second", "hello"], pending.Take(5, "ja").Select(u => u.Text));
        Assert.Empty(pending.Take(5));
        Assert.Single(pending.Take(6));
    }

    [Fact]
    public void PendingUpdatesDropTheOldestPastCapacity()
    {
        var pending = new PendingRemarkUpdates();
        for (int id = 1; id <= 513; id++)
            pending.Remember(new(id, null!, "", "x", false, false));

        Assert.Empty(pending.Take(1));
        Assert.Single(pending.Take(2));
        Assert.Single(pending.Take(513));
    }
}
