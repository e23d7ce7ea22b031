/*
 * Inspects each streaming response before its result is handled: connection events go to debug
 * output, and an error is logged and triggers a recognition restart.
 */
namespace ZalreLia.Speech.Results;

using Obnoza;

internal static class RecognitionResponseEventHandler
{
    /// <summary>
    /// Returns true when the caller should stop handling this response, which means a null response
    /// or one carrying an error. Connection events alone return false.
    /// </summary>
    public static bool Handle(
        StreamResponse? response,
        Action<string>? writeDebug,
        Action<string>? logError,
        Action? restartRecognition)
    {
        if (response is null)
        {
            return true;
        }

        if (response.FeatureEventType == FeatureEventType.FeatureDisconnected)
        {
            writeDebug?.Invoke(FormatResponse(response));
        }

        if (response.FeatureEventType == FeatureEventType.FeatureConnected)
        {
            writeDebug?.Invoke(FormatResponse(response));
        }

        if (response.Error is null)
        {
            return false;
        }

        var details = response.Error.Details;
        writeDebug?.Invoke(FormatMessage(details));
        logError?.Invoke(details);
        restartRecognition?.Invoke();
        return true;
    }

    /// <summary>
    /// Prefixes local wall-clock time as HH:mm:ss:fff.
    /// </summary>
    private static string FormatMessage(string message)
    {
        return $"{DateTime.Now:HH:mm:ss:fff} | {message}";
    }

    private static string FormatResponse(StreamResponse? response)
    {
        return FormatMessage(response?.ToString() ?? string.Empty);
    }
}
