/*
 * Forwards recognised text to the send delegates, logging rather than propagating any exception
 * they throw.
 */
namespace ZalreLia.Speech.Results;

internal static class RecognitionResultSender
{
    /// <summary>
    /// After the final text is sent, the streaming caption is cleared with empty text and
    /// unmuteStatus. Returns false if either call throws; a throw from sendFinalText also skips the
    /// clearing call.
    /// </summary>
    public static bool SendFinal(
        string text,
        long duration,
        string language,
        string resultId,
        string speaker,
        List<string> dictionaryResults,
        Action<string, int, bool>? sendStreamingStatus,
        int unmuteStatus,
        Action<string, long, string, string, string, List<string>>? sendFinalText,
        Action<Exception>? logError)
    {
        try
        {
            sendFinalText?.Invoke(text, duration, language, resultId, speaker, dictionaryResults);
            sendStreamingStatus?.Invoke(string.Empty, unmuteStatus, false);
            return true;
        }
        catch (Exception ex)
        {
            logError?.Invoke(ex);
            return false;
        }
    }

    /// <summary>
    /// Failures are logged and swallowed, and the caller gets no indication of them.
    /// </summary>
    public static void SendStreaming(
        string text,
        int status,
        string language,
        bool hasDictionaryHit,
        Action<string, int, string, bool>? sendStreamingText,
        Action<Exception>? logError)
    {
        try
        {
            sendStreamingText?.Invoke(text, status, language, hasDictionaryHit);
        }
        catch (Exception ex)
        {
            logError?.Invoke(ex);
        }
    }
}
