/*
 * Measures live speech recognition time and enforces a continuous-session limit, daily and monthly
 * recognition totals, and a daily speaker-separation total. MeasurementTotalRecognitionStart
 * reloads the stored totals, refuses with a message if a limit is already passed, and otherwise
 * starts a stopwatch and a 30-second polling timer. The poll resets totals when the day or month
 * changes and raises an event when a limit is crossed. MeasurementToalRecognitionStop adds the
 * stopwatch time to the totals and saves them. All paths share the saveObnoZaData snapshot and
 * the stopwatch.
 */
using System.Diagnostics;
using System.Timers;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Properties;
using ZalreLia.Services.Settings;
using ZalreLia.Services.Time;
using Timer = System.Timers.Timer;

namespace ZalreLia.Services.Usage;

public class MeasureRecognitionUsageTime : IDisposable
{
    /// <summary>
    /// Set once Dispose has finished; any later Dispose call returns without doing anything.
    /// </summary>
    private bool mIsDisposed;
    //音声認識監視用タイマ
    private Timer MonitorRecognitionTimer;
    //音声認識合計時間監視用タイマ
    private Timer MonitorTotalRecognitionTimer;
    /// <summary>
    /// Raised when the continuous-session timer elapses; the timer is stopped and released before
    /// this event fires.
    /// </summary>
    public event EventHandler RecordingSecTimerPassed;

    /// <summary>
    /// Raised from the 30-second poll when the stored daily total plus the running stopwatch time
    /// exceeds the daily limit; measurement is stopped and saved right after.
    /// </summary>
    public event EventHandler RecordingPerDayTimerPassed;

    /// <summary>
    /// Raised from the same poll for the monthly total, which carries over across days until the
    /// month number changes.
    /// </summary>
    public event EventHandler RecordingPerMonthTimerPassed;

    /// <summary>
    /// Raised only when UsesDiarization is true at the moment of the poll.
    /// </summary>
    public event EventHandler DiarizationgPerDayTimerPassed;

    //連続音声認識禁止時間国内：60分
    private long RECOGNITION_STOP_TIME = 3600000;
    //(ミリ秒)1日当たりの音声認識禁止時間: 2時間
    private long RECOGNITION_STOP_TIME_PER_DAY = 7200000;
    //(ミリ秒)1月当たりの音声認識禁止時間: 20時間
    private long RECOGNITION_STOP_TIME_PER_MONTH = 72000000;
    /// <summary>
    /// Daily speaker-separation limit in milliseconds. The constructor replaces it together with
    /// the other three limits, and only when CheckUsageMilliSec accepts the three recognition
    /// limits.
    /// </summary>
    private long DAIRIZATION_STOP_TIME_PER_DAY = 7200000;
    /// <summary>
    /// Working copy of the stored totals. InitUsageData replaces it at each session start, and it
    /// is written back on stop and whenever the poll detects a day or month change.
    /// </summary>
    private ObnoZaSaveData saveObnoZaData = new ObnoZaSaveData();
    // 音声認識開始からの通算処理時間計測用
    private Stopwatch RecognitionTimeSw = new Stopwatch();

    /// <summary>
    /// Speaker-separation time counts only outside Mixer mode, with the setting on and an endpoint
    /// id other than "1". The property is evaluated on every read, so changing a setting during a
    /// session changes which checks run.
    /// </summary>
    internal static bool UsesDiarization => !ApplicationModePolicy.IsActive(AppContext.User, ApplicationStartupMode.Mixer)
        && AppContext.Settings.RecordingSetting.IsDiarization
        && AppContext.Settings.RecordingSetting.SelectedSpeechEndpointId != "1";

    /// <summary>
    /// The null-conditional invoke does nothing when there are no subscribers; derived classes can
    /// override these raisers.
    /// </summary>
    protected virtual void OnRecordingSecTimerPassed(EventArgs e)
    {
        RecordingSecTimerPassed?.Invoke(this, e);
    }

    protected virtual void OnRecordingPerDayTimerPassed(EventArgs e)
    {
        RecordingPerDayTimerPassed?.Invoke(this, e);
    }

    protected virtual void OnRecordingPerMonthTimerPassed(EventArgs e)
    {
        RecordingPerMonthTimerPassed?.Invoke(this, e);
    }

    protected virtual void OnDiarizationgPerDayTimerPassed(EventArgs e)
    {
        DiarizationgPerDayTimerPassed?.Invoke(this, e);
    }

    /// <summary>
    /// Limits arrive in seconds and are converted to milliseconds; for example, 3600 becomes
    /// 3,600,000. If any of the three recognition limits is rejected, all four fields keep their
    /// defaults.
    /// </summary>
    public MeasureRecognitionUsageTime(long LimitRecognitionSec, long LimitRecognitionPerDaySec, long LimitRecognitionPerMonthSec, long LimitDiarizationPerDaySec)
    {
        mIsDisposed = false;

        // 連続認識可能時間、1日および1月に認識可能時間は入力値をミリ秒に変更する。
        var LimitRecognitionMilliSec = LimitRecognitionSec * 1000;
        var LimitRecognitionPerDayMilliSec = LimitRecognitionPerDaySec * 1000;
        var LimitRecognitionPerMonthMilliSec = LimitRecognitionPerMonthSec * 1000;
        var LimitDiarizationPerDayMilliSec = LimitDiarizationPerDaySec * 1000;
        try
        {
            if (CheckUsageTime.CheckUsageMilliSec(LimitRecognitionMilliSec, LimitRecognitionPerDayMilliSec, LimitRecognitionPerMonthMilliSec))
            {
                ClsLog.Error("値が異常です。デフォルト値を使用します。" + Environment.NewLine
                    + string.Format("連続音声認識デフォルト値：{0}, 1日の使用時間デフォルト値：{1}, 1カ月の使用時間デフォルト値：{2}",
                                    RECOGNITION_STOP_TIME.ToString(),
                                    RECOGNITION_STOP_TIME_PER_DAY.ToString(),
                                    RECOGNITION_STOP_TIME_PER_MONTH.ToString()));
            }
            else
            {
                RECOGNITION_STOP_TIME = LimitRecognitionMilliSec;
                RECOGNITION_STOP_TIME_PER_DAY = LimitRecognitionPerDayMilliSec;
                RECOGNITION_STOP_TIME_PER_MONTH = LimitRecognitionPerMonthMilliSec;
                DAIRIZATION_STOP_TIME_PER_DAY = LimitDiarizationPerDayMilliSec;
            }
        }
        catch (Exception e)
        {
            // An exception here also leaves the defaults in place; it is only logged, so the
            // object is still constructed.
            var msg = "値のチェック中にエラーが発生しました。デフォルト値を使用します。" + Environment.NewLine
                    + string.Format("連続音声認識デフォルト値：{0}, 1日の使用時間デフォルト値：{1}, 1カ月の使用時間デフォルト値：{2}",
                                    RECOGNITION_STOP_TIME.ToString(),
                                    RECOGNITION_STOP_TIME_PER_DAY.ToString(),
                                    RECOGNITION_STOP_TIME_PER_MONTH.ToString());
            ClsLog.Error(e, msg);
        }
    }

    /// <summary>
    /// Runs only when Dispose was never called, because Dispose suppresses finalization.
    /// </summary>
    ~MeasureRecognitionUsageTime()
    {
        Dispose(false);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        try
        {
            // The lock together with mIsDisposed turns a second or concurrent Dispose into a
            // no-op.
            lock (this)
            {
                if (mIsDisposed)
                {
                    // 既に解放済みの場合は何もしない
                    return;
                }

                if (MonitorRecognitionTimer != null)
                {
                    MonitorRecognitionTimer.Stop();
                    MonitorRecognitionTimer.Dispose();
                    MonitorRecognitionTimer = null;
                }

                if (MonitorTotalRecognitionTimer != null)
                {
                    MonitorTotalRecognitionTimer.Stop();
                    MonitorTotalRecognitionTimer.Dispose();
                    MonitorTotalRecognitionTimer = null;
                }

                mIsDisposed = true;
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    // 音声認識監視タイマ開始（連続音声認識時間チェック用）
    public void MonitorRecognitionTimeStart()
    {
        try
        {
            //　一度停止させる
            if (MonitorRecognitionTimer != null)
            {
                MonitorRecognitionTimeStop();
            }
            else
            {
                // The interval is RECOGNITION_STOP_TIME in milliseconds. The handler stops and
                // releases the timer before raising RecordingSecTimerPassed, so the event fires
                // once for each created timer.
                MonitorRecognitionTimer = new Timer(RECOGNITION_STOP_TIME);
                MonitorRecognitionTimer.Elapsed += delegate
                {
                    // 連続音声認識禁止時間を超えた場合
                    MonitorRecognitionTimeStop();
                    OnRecordingSecTimerPassed(EventArgs.Empty);
                };
                MonitorRecognitionTimer.Start();
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    // 音声認識監視タイマ停止
    public void MonitorRecognitionTimeStop()
    {
        try
        {
            // Does nothing when no timer exists. Setting the field to null lets
            // MonitorRecognitionTimeStart create a fresh timer later.
            if (MonitorRecognitionTimer != null)
            {
                MonitorRecognitionTimer.Stop();
                MonitorRecognitionTimer.Dispose();
                MonitorRecognitionTimer = null;
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    // 音声認識合計時間の計測開始
    public string MeasurementTotalRecognitionStart()
    {
        // The polling timer is created once and reused; MonitorTotalRecognitionTimerStart sets its
        // interval and attaches its handler each session.
        if (MonitorTotalRecognitionTimer == null)
        {
            MonitorTotalRecognitionTimer = new Timer();
        }

        // Reloads the stored totals, with any day or month reset already applied, before the limit
        // checks below.
        saveObnoZaData = InitUsageData();

        // 1日当たりの利用時間のチェックを行う
        var time = saveObnoZaData.totalRecognitionMilliseconds + RecognitionTimeSw.ElapsedMilliseconds;
        // The stopwatch is normally reset after the previous stop, so usually only stored time
        // counts. The comparison is strict: a stored 7,200,000 ms against a 7,200,000 limit still
        // starts, while 7,200,001 is refused.
        if (time > RECOGNITION_STOP_TIME_PER_DAY)
        {
            ClsLog.Info("音声認識の1日の使用時間超過しました。" + string.Format("{0} > {1}", time.ToString(), RECOGNITION_STOP_TIME_PER_DAY.ToString()));
            // A non-empty return means the session is refused, and neither the stopwatch nor the
            // polling timer is started.
            return Resources.DailyVoiceRecognitionLimitExceeded;
        }
        // 1ヶ月当たりの利用時間のチェックを行う
        time = saveObnoZaData.totalRecognitionMillisecondsPerMonth + RecognitionTimeSw.ElapsedMilliseconds;
        if (time > RECOGNITION_STOP_TIME_PER_MONTH)
        {
            ClsLog.Info("音声認識の1ヶ月の使用時間超過しました。" + string.Format("{0} > {1}", time.ToString(), RECOGNITION_STOP_TIME_PER_MONTH.ToString()));
            return Resources.MonthlyVoiceRecognitionLimitExceeded;
        }
        if (UsesDiarization)
        {
            time = saveObnoZaData.totalDiarizationMilliseconds + RecognitionTimeSw.ElapsedMilliseconds;
            if (time > DAIRIZATION_STOP_TIME_PER_DAY)
            {
                ClsLog.Info("話者識別の1日の使用時間超過しました。" + string.Format("{0} > {1}", time.ToString(), DAIRIZATION_STOP_TIME_PER_DAY.ToString()));
                return Resources.SpeakerSeparationLimitExceeded;
            }
        }
        // Reset followed by Start makes this session count from zero; the empty-string return
        // tells the caller that recognition may proceed.
        RecognitionTimeSw.Reset();
        RecognitionTimeSw.Start();
        MonitorTotalRecognitionTimerStart();

        return "";
    }

    // 音声認識合計時間の計測停止
    public void MeasurementToalRecognitionStop()
    {
        // The time is read before the stopwatch stops, and the date comparisons below use it.
        var currentTime = TimeManager.GetLocalTime();
        RecognitionTimeSw.Stop();
        MonitorTotalRecognitionTimerStop();

        // 合計処理時間（前回の認識：合計時間＋今回の認識：計測時間)を求める
        if (!DateTime.Equals(currentTime.Date, saveObnoZaData.currentDateTime.Date))
        {
            // When the snapshot's date is not today, both daily totals are set to zero rather than
            // receiving this session's time.
            saveObnoZaData.totalRecognitionMilliseconds = 0;
            saveObnoZaData.totalDiarizationMilliseconds = 0;
        }
        else
        {
            // On the same day, this session's stopwatch time is added to the daily recognition
            // total.
            saveObnoZaData.totalRecognitionMilliseconds += RecognitionTimeSw.ElapsedMilliseconds;
            if (UsesDiarization)
            {
                // The speaker-separation total is rebuilt from the stored value, counted only if
                // that value is dated today, plus this session's time.
                var saveData = EncryptedObnoZaDataManager.Load<ObnoZaSaveData>("savedata");
                long diarizationMs = 0;
                if (saveData != null && DateTime.Equals(currentTime.Date, saveData.currentDateTime.Date))
                {
                    diarizationMs = saveData.totalDiarizationMilliseconds;
                }
                saveObnoZaData.totalDiarizationMilliseconds = diarizationMs + RecognitionTimeSw.ElapsedMilliseconds;
            }
        }

        // A different month number clears every total; otherwise this session's time is added to
        // the monthly total.
        if (!Equals(currentTime.Month, saveObnoZaData.currentDateTime.Month))
        {
            saveObnoZaData.totalRecognitionMilliseconds = 0;
            saveObnoZaData.totalRecognitionMillisecondsPerMonth = 0;
            saveObnoZaData.totalDiarizationMilliseconds = 0;
        }
        else
        {
            saveObnoZaData.totalRecognitionMillisecondsPerMonth += RecognitionTimeSw.ElapsedMilliseconds;
        }

        // 取得した日時、合計処理時間を保存する
        saveObnoZaData.currentDateTime = currentTime;
        // The callback sets only these four usage fields, so the chatGPT counters are not touched
        // on this path.
        EncryptedObnoZaDataManager.Update("savedata", (data) =>
        {
            data.currentDateTime = saveObnoZaData.currentDateTime;
            data.totalRecognitionMilliseconds = saveObnoZaData.totalRecognitionMilliseconds;
            data.totalRecognitionMillisecondsPerMonth = saveObnoZaData.totalRecognitionMillisecondsPerMonth;
            data.totalDiarizationMilliseconds = saveObnoZaData.totalDiarizationMilliseconds;
        });
        // Zeroing the elapsed time stops a later limit check or GetRemainingRecognitionSeconds
        // from counting this session a second time.
        RecognitionTimeSw.Reset();
    }

    // 音声認識合計時間を監視するタイマーを開始する
    private void MonitorTotalRecognitionTimerStart()
    {
        try
        {
            // Stopping first detaches the handler, so the += below never leaves it attached twice.
            if (MonitorTotalRecognitionTimer.Enabled)
            {
                MonitorTotalRecognitionTimerStop();
            }

            // Limits are checked only at each tick, so a total that crosses a limit between ticks
            // is reported up to 30 seconds later.
            MonitorTotalRecognitionTimer.Interval = 30 * 1000;  // 30秒間隔で監視
            MonitorTotalRecognitionTimer.AutoReset = true;
            MonitorTotalRecognitionTimer.Elapsed += MonitorTotalRecognitionTimerHandler;
            MonitorTotalRecognitionTimer.Start();
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    // 音声認識合計時間を監視するタイマーを停止する
    private void MonitorTotalRecognitionTimerStop()
    {
        try
        {
            if (MonitorTotalRecognitionTimer != null)
            {
                MonitorTotalRecognitionTimer.Stop();
                MonitorTotalRecognitionTimer.Elapsed -= MonitorTotalRecognitionTimerHandler;
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    // タイマーイベントハンドラ
    private void MonitorTotalRecognitionTimerHandler(object sender, ElapsedEventArgs e)
    {
        try
        {
            var isChanged = false;
            var currentTime = TimeManager.GetLocalTime();
            //月が変更された場合
            if (!Equals(currentTime.Month, saveObnoZaData.currentDateTime.Month))
            {
                // A month change clears every recognition total and both chatGPT counters and
                // moves the date to now, so the day check below then finds matching dates.
                ClsLog.Info("月毎制限時間をリセットします。" + string.Format("[{0}] {1} != {2}", currentTime.ToString(), currentTime.Month.ToString(), saveObnoZaData.currentDateTime.Month.ToString()));
                // 保持するデータを強制的に更新する。
                saveObnoZaData.currentDateTime = currentTime;
                saveObnoZaData.totalRecognitionMilliseconds = 0;
                saveObnoZaData.totalRecognitionMillisecondsPerMonth = 0;
                saveObnoZaData.totalDiarizationMilliseconds = 0;
                // ChatGPTの使用制限値も更新
                saveObnoZaData.chatGPTMonth = 0;
                saveObnoZaData.chatGPTDay = 0;
                isChanged = true;
            }
            //日が変更されている場合
            if (!DateTime.Equals(currentTime.Date, saveObnoZaData.currentDateTime.Date))
            {
                // A day change clears the daily totals and the chatGPT day counter but keeps the
                // monthly total.
                ClsLog.Info("日毎制限時間をリセットします。" + string.Format("[{0}] {1} != {2}", currentTime.ToString(), currentTime.Date.ToString(), saveObnoZaData.currentDateTime.Date.ToString()));
                // 保持するデータを強制的に更新する。
                saveObnoZaData.currentDateTime = currentTime;
                saveObnoZaData.totalRecognitionMilliseconds = 0;
                saveObnoZaData.totalDiarizationMilliseconds = 0;
                saveObnoZaData.chatGPTDay = 0;
                isChanged = true;
            }
            // Reset values are saved at once, and the stopwatch restarts so the new period counts
            // from this poll.
            if (isChanged)
            {
                EncryptedObnoZaDataManager.Update("savedata", (data) =>
                {
                    data.currentDateTime = saveObnoZaData.currentDateTime;
                    data.totalRecognitionMilliseconds = saveObnoZaData.totalRecognitionMilliseconds;
                    data.totalRecognitionMillisecondsPerMonth = saveObnoZaData.totalRecognitionMillisecondsPerMonth;
                    data.totalDiarizationMilliseconds = saveObnoZaData.totalDiarizationMilliseconds;
                    // ChatGPTデータも保存
                    data.chatGPTDay = saveObnoZaData.chatGPTDay;
                    data.chatGPTMonth = saveObnoZaData.chatGPTMonth;
                });

                // 日付を更新後、ストップウオッチの計測時間も更新する
                RecognitionTimeSw.Restart();
            }

            // 既に計測済みの処理時間に現在の計測時間を足して、1日および1か月の制限値を乗り越えているか確認する
            var totalRecognitionMilliseconds = saveObnoZaData.totalRecognitionMilliseconds + RecognitionTimeSw.ElapsedMilliseconds;
            // Each exceeded check calls MeasurementToalRecognitionStop, which saves the totals and
            // resets the stopwatch, so later checks in the same poll see zero elapsed time.
            if (totalRecognitionMilliseconds > RECOGNITION_STOP_TIME_PER_DAY)
            {
                ClsLog.Info("音声認識の1日の使用時間超過しました。" + string.Format("{0} > {1}", totalRecognitionMilliseconds.ToString(), RECOGNITION_STOP_TIME_PER_DAY.ToString()));
                OnRecordingPerDayTimerPassed(EventArgs.Empty);
                MeasurementToalRecognitionStop();
            }

            totalRecognitionMilliseconds = saveObnoZaData.totalRecognitionMillisecondsPerMonth + RecognitionTimeSw.ElapsedMilliseconds;
            if (totalRecognitionMilliseconds > RECOGNITION_STOP_TIME_PER_MONTH)
            {
                ClsLog.Info("音声認識の1ヶ月の使用時間超過しました。" + string.Format("{0} > {1}", totalRecognitionMilliseconds.ToString(), RECOGNITION_STOP_TIME_PER_MONTH.ToString()));
                OnRecordingPerMonthTimerPassed(EventArgs.Empty);
                MeasurementToalRecognitionStop();
            }
            if (UsesDiarization)
            {
                // Speaker-separation time is measured with the same stopwatch as recognition.
                var diarizationMilliseconds = saveObnoZaData.totalDiarizationMilliseconds + RecognitionTimeSw.ElapsedMilliseconds;
                if (diarizationMilliseconds > DAIRIZATION_STOP_TIME_PER_DAY)
                {
                    ClsLog.Info("話者分離の1日の使用時間超過しました。" + string.Format("{0} > {1}", diarizationMilliseconds.ToString(), DAIRIZATION_STOP_TIME_PER_DAY.ToString()));
                    OnDiarizationgPerDayTimerPassed(EventArgs.Empty);
                    MeasurementToalRecognitionStop();
                }
            }
        }
        catch (Exception ex)
        {
            ClsLog.Error(ex);
        }
    }

    /// <summary>
    /// Uses the working copy while a session runs; otherwise it loads the stored data, or an empty
    /// record when nothing is stored. Example: day limit 7,200,000, stored 3,000,000 and elapsed
    /// 1,200,500 give 2999 s; month limit 72,000,000 and stored 60,000,000 give 10799 s.
    /// </summary>
    internal (long remainingSeconds, long monthlyRemainingSeconds) GetRemainingRecognitionSeconds()
    {
        var saveData = RecognitionTimeSw.IsRunning
            ? saveObnoZaData
            : EncryptedObnoZaDataManager.Load<ObnoZaSaveData>("savedata") ?? new ObnoZaSaveData();
        var now = TimeManager.GetLocalTime();
        // Unlike the other month checks, this one compares the year as well as the month before
        // counting the stored monthly total.
        var isCurrentMonth = saveData.currentDateTime.Year == now.Year && saveData.currentDateTime.Month == now.Month;
        var elapsedMilliseconds = RecognitionTimeSw.ElapsedMilliseconds;
        var totalRecognitionMilliseconds = saveData.currentDateTime.Date == now.Date
            ? saveData.totalRecognitionMilliseconds
            : 0;
        var totalRecognitionMillisecondsPerMonth = isCurrentMonth
            ? saveData.totalRecognitionMillisecondsPerMonth
            : 0;

        // Integer division truncates, and Math.Max keeps the result at zero once a limit has been
        // passed.
        var daySeconds = Math.Max(0, (RECOGNITION_STOP_TIME_PER_DAY - totalRecognitionMilliseconds - elapsedMilliseconds) / 1000);
        var monthSeconds = Math.Max(0, (RECOGNITION_STOP_TIME_PER_MONTH - totalRecognitionMillisecondsPerMonth - elapsedMilliseconds) / 1000);

        // The first value is the smaller of the two, because whichever limit runs out first ends
        // recognition.
        return (Math.Min(daySeconds, monthSeconds), monthSeconds);
    }

    // 利用状況を保存するファイルが破損している場合は初期化し、
    // 現在日時を保存しておく
    // また、月または日が変更された場合は、合計処理時間をクリアする。
    public ObnoZaSaveData InitUsageData()
    {
        // If anything below throws, the exception is only logged and whatever logData holds at
        // that point is returned.
        var logData = new ObnoZaSaveData();
        logData.currentDateTime = DateTime.Now;
        logData.totalRecognitionMilliseconds = 0;
        logData.totalRecognitionMillisecondsPerMonth = 0;
        logData.totalDiarizationMilliseconds = 0;

        try
        {
            var isChanged = false;

            var currentTime = TimeManager.GetLocalTime();
            ObnoZaSaveData tmp = EncryptedObnoZaDataManager.Load<ObnoZaSaveData>("savedata");
            if (tmp != null)
            {
                // A stored monthly total of zero takes the daily total; for example, daily 5000
                // with monthly 0 becomes monthly 5000.
                if (tmp.totalRecognitionMilliseconds >= 0 && tmp.totalRecognitionMillisecondsPerMonth == 0)
                {
                    tmp.totalRecognitionMillisecondsPerMonth = tmp.totalRecognitionMilliseconds;
                }
            }

            if (tmp != null)
            {
                logData = tmp;
            }
            else
            {
                // 初期化し現在時刻を保存する
                ClsLog.Info("使用時間のデータが取得できませんでした。初期値を使用します。");
                // With no stored data, the record starts at zero and is dated now, and isChanged
                // forces it to be saved.
                logData.currentDateTime = currentTime;
                logData.totalRecognitionMilliseconds = 0;
                logData.totalRecognitionMillisecondsPerMonth = 0;
                logData.totalDiarizationMilliseconds = 0;
                logData.chatGPTDay = 0;
                logData.chatGPTMonth = 0;
                isChanged = true;
            }

            //月が変更された場合
            if (!Equals(currentTime.Month, logData.currentDateTime.Month))
            {
                // A month change clears every total and both chatGPT counters and sets the date to
                // now, so the day check then matches.
                logData.currentDateTime = currentTime;
                logData.totalRecognitionMilliseconds = 0;
                logData.totalRecognitionMillisecondsPerMonth = 0;
                logData.totalDiarizationMilliseconds = 0;
                // ChatGPTの使用制限値も更新
                logData.chatGPTDay = 0;
                logData.chatGPTMonth = 0;
                isChanged = true;
            }

            //日が変更されている場合
            if (!DateTime.Equals(currentTime.Date, logData.currentDateTime.Date))
            {
                logData.currentDateTime = currentTime;
                logData.totalRecognitionMilliseconds = 0;
                logData.totalDiarizationMilliseconds = 0;
                logData.chatGPTDay = 0;
                isChanged = true;
            }

            // Storage is written only when a record was created or reset, so an ordinary same-day
            // start leaves the stored data unchanged.
            if (isChanged)
            {
                EncryptedObnoZaDataManager.Update("savedata", (data) =>
                {
                    data.currentDateTime = logData.currentDateTime;
                    data.totalRecognitionMilliseconds = logData.totalRecognitionMilliseconds;
                    data.totalRecognitionMillisecondsPerMonth = logData.totalRecognitionMillisecondsPerMonth;
                    data.totalDiarizationMilliseconds = logData.totalDiarizationMilliseconds;
                    // ChatGPTデータも保存
                    data.chatGPTDay = logData.chatGPTDay;
                    data.chatGPTMonth = logData.chatGPTMonth;
                });
            }
        }
        catch (Exception e)
        {
            ClsLog.Error(e);
        }
        return logData;
    }

}
