/*
 * Checks configured recognition limits and returns true as soon as one value is out of range,
 * after logging which one; false means every value passed. The seconds variant checks lower and
 * upper bounds, while the milliseconds variant rejects only zero or negative values.
 */
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Services.Usage;

public static class CheckUsageTime
{
    /// <summary>
    /// Upper bound in seconds for the continuous and daily limits, matching the 24-hour figure in
    /// the logged messages.
    /// </summary>
    private static readonly long SEC_PER_DAY_MAX = 86400;
    /// <summary>
    /// Upper bound in seconds for the monthly limit, matching the 31-day figure in the logged
    /// message.
    /// </summary>
    private static readonly long SEC_PER_MONTH_MAX = 2678400;

    // 指定した秒数が認識禁止秒数以内かチェックする
    public static bool CheckUsageSec(double maxRecordingSec, double maxRecordingPerDaySec, double maxRecordingPerMonthSec)
    {
        try
        {
            // Checks run in a fixed order and return at the first failure, so each call logs only
            // one problem.
            if (maxRecordingSec <= 0)
            {
                ClsLog.Error(string.Format("音声認識の連続使用時間({0}) が0以下です。", maxRecordingSec));
                return true;
            }
            // Example: (90000, 7200, 72000) fails here because 90000 exceeds 86400, and the later
            // values are not checked.
            if (maxRecordingSec > SEC_PER_DAY_MAX)
            {
                ClsLog.Error(string.Format("音声認識の連続使用時間({0}) が24時間({1}秒)を超えています。", maxRecordingSec, SEC_PER_DAY_MAX));
                return true;
            }
            if (maxRecordingPerDaySec <= 0)
            {
                ClsLog.Error(string.Format("1日の利用時間({0}) が0以下です。", maxRecordingPerDaySec));
                return true;
            }
            if (maxRecordingPerDaySec > SEC_PER_DAY_MAX)
            {
                ClsLog.Error(string.Format("1日の利用時間({0}) が24時間({1}秒)を超えています。", maxRecordingPerDaySec, SEC_PER_DAY_MAX));
                return true;
            }
            if (maxRecordingPerMonthSec <= 0)
            {
                ClsLog.Error(string.Format("1か月の利用時間({0}) が0以下です。", maxRecordingPerMonthSec));
                return true;
            }
            if (maxRecordingPerMonthSec > SEC_PER_MONTH_MAX)
            {
                ClsLog.Error(string.Format("1か月の利用時間({0}) が31日({1}秒)を超えています。", maxRecordingPerMonthSec, SEC_PER_MONTH_MAX));
                return true;
            }

        }
        catch (Exception e)
        {
            ClsLog.Error(e);
            // The exception is logged and then rethrown, so the caller still receives it.
            throw;
        }
        return false;
    }

    /// <summary>
    /// MeasureRecognitionUsageTime calls this after multiplying its second values by 1000; a true
    /// result makes that constructor keep its default limits.
    /// </summary>
    public static bool CheckUsageMilliSec(long maxRecordingMilliSec, long maxRecordingPerDayMilliSec, long maxRecordingPerMonthMilliSec)
    {
        try
        {
            if (maxRecordingMilliSec <= 0)
            {
                ClsLog.Error(string.Format("音声認識の連続使用時間({0}) が0以下です。", maxRecordingMilliSec));
                return true;
            }
            if (maxRecordingPerDayMilliSec <= 0)
            {
                ClsLog.Error(string.Format("1日の利用時間({0}) が0以下です。", maxRecordingPerDayMilliSec));
                return true;
            }
            if (maxRecordingPerMonthMilliSec <= 0)
            {
                ClsLog.Error(string.Format("1か月の利用時間({0}) が0以下です。", maxRecordingPerMonthMilliSec));
                return true;
            }

        }
        catch (Exception e)
        {
            ClsLog.Error(e);
            throw;
        }
        return false;
    }

}
