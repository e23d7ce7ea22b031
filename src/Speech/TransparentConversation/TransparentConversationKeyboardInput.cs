/*
 * Sends typed text to the open reception display as a final caption, after first switching
 * recognition to the chosen languages. One submission runs at a time. It belongs to an operation
 * that counts as current only while the display stays open, the meeting is unchanged and the
 * caller's context check passes. A mismatch at any checkpoint ends the send with a Cancelled
 * result.
 */
using System.Windows;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Features.TransparentConversation.Presentation;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Threading;
using ZalreLia.Speech.AlternativeText;

namespace ZalreLia.Speech.TransparentConversation;

/// <summary>
/// 透かし表示中の認識セッションへ、キーボード入力を確定字幕として送る。
/// </summary>
sealed class TransparentConversationKeyboardInput : IDisposable
{
    readonly LatestOperationScope operations = new();

    public bool IsSending { get; private set; }

    public async Task<KeyboardSubmissionResult> SendAsync(
        string text,
        LangEnumes sourceLanguage,
        LangEnumes translationLanguage,
        ITransparentConversationDisplay display,
        Func<CancellationToken, Task<bool>> updateLanguages,
        Func<bool> isContextCurrent)
    {
        // The checks run in this order, so blank text gives Empty even when the display is closed,
        // and a send already in progress gives Busy.
        if (string.IsNullOrWhiteSpace(text)) return KeyboardSubmissionResult.Empty;
        if (IsSending) return KeyboardSubmissionResult.Busy;
        if (display == null || display.IsClosed || !display.IsWebSocketRunning || string.IsNullOrWhiteSpace(display.MeetingId))
            return KeyboardSubmissionResult.Unavailable;
        if (!Enum.IsDefined(typeof(LangEnumes), sourceLanguage) || !Enum.IsDefined(typeof(LangEnumes), translationLanguage))
            return KeyboardSubmissionResult.LanguageUpdateFailed;

        string meetingId = display.MeetingId;
        // A null isContextCurrent makes the operation obsolete from the start.
        var operation = operations.Begin(() => !display.IsClosed
            && display.MeetingId == meetingId
            && (isContextCurrent?.Invoke() ?? false));
        using var lease = operation.TryEnter();
        // A null lease returns Cancelled before IsSending is set, so the finally block is not
        // reached.
        if (lease == null) return KeyboardSubmissionResult.Cancelled;
        IsSending = true;
        try
        {
            bool languagesUpdated = await updateLanguages.Invoke(operation.Token);
            // Checked again after the await, because the display or meeting may have changed while
            // the languages were updating.
            operation.ThrowIfObsolete();
            if (!languagesUpdated
                || !display.UpdateLanguages(sourceLanguage, translationLanguage))
                return KeyboardSubmissionResult.LanguageUpdateFailed;

            operation.ThrowIfObsolete();
            if (!display.IsWebSocketRunning) return KeyboardSubmissionResult.Unavailable;
            string displayText = text.Trim();
            // Text the user already began with the keyboard symbol is sent as it is; otherwise the
            // symbol is added.
            if (!displayText.StartsWith("⌨", StringComparison.Ordinal))
                displayText = $"⌨\uFE0F{displayText}"; // VS16 は表示上の絵文字化だけに使う
            // Each submission gets a fresh speaker id, so typed captions never merge with one
            // another or with spoken ones.
            string keyboardSpeakerId = $"keyboard-{Guid.NewGuid():N}";
            display.MarkRecordingStarted();
            return display.TrySendFinalText(
                displayText,
                0,
                sourceLanguage.GetSocketLang(),
                keyboardSpeakerId,
                false,
                null,
                string.Empty)
                    ? KeyboardSubmissionResult.Sent
                    : KeyboardSubmissionResult.Unavailable;
        }
        catch (OperationCanceledException) { return KeyboardSubmissionResult.Cancelled; }
        finally
        {
            // Only the operation that is still current resets state, so a finishing send never
            // cancels a newer one.
            if (ReferenceEquals(operations.Current, operation)) Cancel();
        }
    }

    public void Cancel()
    {
        operations.Cancel();
        IsSending = false;
    }

    public void Dispose()
    {
        operations.Dispose();
        IsSending = false;
    }
}
