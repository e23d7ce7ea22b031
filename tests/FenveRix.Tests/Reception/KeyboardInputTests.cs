/*
 * Checks TransparentConversationKeyboardInput.SendAsync against a Board class that records
 * language updates and final texts and ignores every other call. IsWebSocketRunning decides
 * whether sending is possible. The two callbacks passed to SendAsync, a language switch that
 * always succeeds and a yes/no check, are fixed for each call.
 */
using Microsoft.Win32;
using ZalreLia.Enumes;
using ZalreLia.Features.TransparentConversation.Presentation;
using ZalreLia.Models;
using ZalreLia.Speech.TransparentConversation;
using Xunit;

namespace FenveRix.Tests.Reception;

public class KeyboardInputTests
{
    private sealed class Board : ITransparentConversationDisplay
    {
        public bool IsClosed { get; set; }
        public bool IsWebSocketRunning { get; set; } = true;
        public string MeetingId { get; set; } = "m1";
        public bool HasKeywordMedia => false;
        public event EventHandler KeywordMediaChanged { add { } remove { } }
        /// <summary>
        /// Null until UpdateLanguages is called, after which it holds the last pair.
        /// </summary>
        public (LangEnumes, LangEnumes)? Languages;
        public List<(string Text, string Language, string Id, bool SideB)> Finals { get; } = new();

        public bool UpdateLanguages(LangEnumes source, LangEnumes translation) { Languages = (source, translation); return true; }
        public void MarkRecordingStarted() { }
        public void SendStreamingText(string text, int status, string language, bool hit, string resultId, bool isSideB) { }
        public bool TrySendFinalText(string text, long duration, string language, string resultId, bool isSideB, List<string>? words, string displayId)
        {
            Finals.Add((text, language, resultId, isSideB));
            return true;
        }
        public void ClearMessages() { }
        public void SendDebugInfo(RecordingSetting setting, bool micOff, long dayTime, long monthTime) { }
        public void ChangeNetworkAvailability(bool isAvailable) { }
        public Task NotifyPowerModeChangedAsync(PowerModes mode) => Task.CompletedTask;
        public void ClearKeywordMedia() { }
    }

    [Fact]
    public async Task TypedTextSwitchesTheLanguagesThenGoesOutAsAKeyboardCaption()
    {
        var board = new Board();
        using var input = new TransparentConversationKeyboardInput();
        Task<bool> Languages(CancellationToken _) => Task.FromResult(true);

        Assert.Equal(KeyboardSubmissionResult.Sent,
            await input.SendAsync("  ようこそ ", LangEnumes.jp, LangEnumes.en, board, Languages, () => true));
        var final = Assert.Single(board.Finals);
        // The text is trimmed and prefixed with a keyboard mark plus variation selector U+FE0F.
        // The language goes out as its socket name, and the caption is not on side B.
        Assert.Equal(("⌨\uFE0Fようこそ", "japanese", false), (final.Text, final.Language, final.SideB));
        Assert.StartsWith("keyboard-", final.Id);
        Assert.Equal((LangEnumes.jp, LangEnumes.en), board.Languages);

        // Whitespace gives Empty, a false check gives Cancelled, and a stopped socket gives
        // Unavailable. None of these adds a final text, as the last assert confirms.
        Assert.Equal(KeyboardSubmissionResult.Empty, await input.SendAsync(" ", LangEnumes.jp, LangEnumes.en, board, Languages, () => true));
        Assert.Equal(KeyboardSubmissionResult.Cancelled, await input.SendAsync("a", LangEnumes.jp, LangEnumes.en, board, Languages, () => false));
        board.IsWebSocketRunning = false;
        Assert.Equal(KeyboardSubmissionResult.Unavailable, await input.SendAsync("a", LangEnumes.jp, LangEnumes.en, board, Languages, () => true));
        Assert.Single(board.Finals);
    }
}
