/*
 * Tests SubtitleEditorSession against a Backend class that records each text passed to Apply and
 * answers the other calls with fixed values. Rows reach the backend either at once or only after
 * selection and SendSelected, depending on the publication mode.
 */
using ZalreLia.Services.Meetings;
using ZalreLia.Speech.AlternativeText;
using Xunit;

namespace FenveRix.Tests.History;

public class SubtitleEditorSessionTests
{
    private sealed class Backend : ISubtitleEditorBackend
    {
        public List<string> Sent { get; } = [];
        public bool Apply(SubtitleEditorUtterance row, string text) { Sent.Add(text); return true; }
        public bool DisplaySummary(SubtitleEditorSummary summary, string text) => true;
        public Task<string> GenerateAsync(IReadOnlyList<SubtitleEditorSource> sources, CancellationToken token) => Task.FromResult("");
    }

    private static SubtitlePendingRemark Remark(string uid, string text) => new(uid, text, "ja", 0, DateTime.Now, "A", "Ann", [], "");

    [Fact]
    public void RealtimePublishesDirectlyWhileReviewHoldsRowsUntilSentTogether()
    {
        var backend = new Backend();
        using var session = new SubtitleEditorSession("m1", backend);
        Assert.Equal(SubtitlePublicationMode.Realtime, session.PublicationMode);
        // Realtime mode reserves nothing, so recognitions go straight through.
        Assert.False(session.ReserveIfConfirmationRequired("u0"));

        session.RequireConfirmation = true;
        Assert.Equal(SubtitlePublicationMode.Review, session.PublicationMode);
        foreach (var (uid, text) in new[] { ("u1", "hello"), ("u2", "world") })
        {
            Assert.True(session.ReserveIfConfirmationRequired(uid));
            // Each uid is reserved before its recognition arrives. In Review mode the rows are
            // held, so Sent stays empty.
            session.ProcessRecognition(Remark(uid, text), session.PublicationMode, session.RoutingVersion, true);
        }
        Assert.Empty(backend.Sent);

        session.SetSelection(session.Rows);
        session.SendSelected();
        Assert.Equal(["hello", "world"], backend.Sent);
        // Once sent, no row can be batch-sent again.
        Assert.All(session.Rows, row => Assert.False(row.CanBatchSend));
    }

    [Fact]
    public void ScriptModeSendsAMatchedLineAtOnceUnderTheScriptText()
    {
        var backend = new Backend();
        using var session = new SubtitleEditorSession("m1", backend);
        session.LoadScript(new ScriptMatcherState { ScriptLines = ["皆さんおはようございます", "本日の会議を始めます"] });
        session.PublicationMode = SubtitlePublicationMode.Script;
        // Switching to Script mode turns RequireConfirmation on by itself.
        Assert.True(session.RequireConfirmation);

        session.ProcessRecognition(Remark("u1", "皆さんおはようございます"), SubtitlePublicationMode.Script, session.RoutingVersion, true);

        // A recognition that equals a loaded script line is sent immediately, even though
        // confirmation is required.
        Assert.Equal(["皆さんおはようございます"], backend.Sent);
    }
}
