/*
 * Limits AI requests using daily and monthly counters kept in the encrypted "savedata" file,
 * compared against the limits in the app settings. Check gives a verdict and the minimum text
 * length; Increment adds one to both counters.
 */
using ZalreLia.Contanst;
using ZalreLia.Infrastructure.Storage;

namespace ZalreLia.Services.AI;

internal readonly record struct AiUsageLimitResult(bool IsAllowed, string Message, int MinimumTextLength)
{
    // The mini summary reads the same verdict, message and minimum length under these names.
    public bool AllowsNewRequest => IsAllowed;
    public string UsagePercentText => Message;
    public int InputLimit => MinimumTextLength;
}

internal static class AiUsageLimitService
{
    private const string UsageDataFileName = "savedata";
    private const int DefaultMinimumTextLength = 150;

    public static AiUsageLimitResult Check()
    {
        var savedData = EncryptedObnoZaDataManager.Load<ObnoZaSaveData>(UsageDataFileName);
        if (savedData == null)
        {
            // With no save file, use is allowed and the minimum length falls back to 150.
            return new AiUsageLimitResult(true, string.Empty, DefaultMinimumTextLength);
        }

        var settings = SeltaVia.YYAppSettingData;
        // The month limit is checked before the day limit, so its message wins. The test is
        // strictly greater: with a limit of 10, a count of 10 is allowed and 11 is blocked.
        if (savedData.chatGPTMonth > settings.chatGPTCountPerMonth)
        {
            return new AiUsageLimitResult(
                false,
                MessageDefault.LimitChatgptMonth,
                (int)settings.chatGPTSentenceLength);
        }

        if (savedData.chatGPTDay > settings.chatGPTCountPerDay)
        {
            return new AiUsageLimitResult(
                false,
                MessageDefault.LimitChatgptDay,
                (int)settings.chatGPTSentenceLength);
        }

        return new AiUsageLimitResult(true, string.Empty, (int)settings.chatGPTSentenceLength);
    }

    /// <summary>
    /// Both counters always rise together in a single update.
    /// </summary>
    public static void Increment()
    {
        EncryptedObnoZaDataManager.Update<ObnoZaSaveData>(UsageDataFileName, data =>
        {
            data.chatGPTDay++;
            data.chatGPTMonth++;
        });
    }
}
