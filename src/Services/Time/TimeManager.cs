/*
 * Keeps a millisecond offset between this PC's clock and a server clock, so that GetLocalTime can
 * return time aligned to the server. GetServerTime fetches the server time through an ApiContext,
 * works out the offset and stores it, either directly or through a gate the caller supplies.
 * InitializeTime runs a sync on demand, and the TimeChanged handler runs one again when Windows
 * reports a clock change. Init hooks that handler and Final unhooks it; the subscription is on a
 * static system event, so it outlives any caller until Final runs.
 */
using Microsoft.Win32;
using System;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Models;

namespace ZalreLia.Services.Time
{
    public static class TimeManager
    {
        #region 変数

        /// <summary>
        /// サーバとの時間差分
        /// </summary>
        private static double TimeDifference = 0;

        /// <summary>
        /// タイムゾーン変更イベント 前回実行日時
        /// </summary>
        private static DateTime prvTimeChangedTime = DateTime.Now;
        #endregion

        #region メソッド
        /// <summary>
        /// 時間管理クラスの初期化イベント
        /// </summary>
        public static void Init()
        {
            try
            {
                //TimeChangedイベントを登録;
                SystemEvents.TimeChanged += SystemEvents_TimeChanged;
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        /// <summary>
        /// 時間管理クラス終了イベント
        /// </summary>
        public static void Final()
        {
            try
            {
                //TimeChangedイベントを削除
                SystemEvents.TimeChanged -= SystemEvents_TimeChanged;
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        /// <summary>
        /// 現在の時間を初期化
        /// </summary>
        public static DateTime InitializeTime(ApiContext apiContext)
        {
            // Returns the plain local clock, not the offset-adjusted time; GetLocalTime gives the
            // adjusted one.
            GetServerTime(apiContext);
            return DateTime.Now;
        }

        /// <summary>
        /// tryApply receives the action that stores the new offset. If it never invokes that
        /// action, the previous offset stays in effect, and its bool result is ignored.
        /// </summary>
        internal static DateTime InitializeTime(ApiContext apiContext, Func<Action, bool> tryApply)
        {
            GetServerTime(apiContext, tryApply);
            return DateTime.Now;
        }

        /// <summary>
        /// 現在日時を取得する
        /// </summary>
        /// <returns></returns>
        public static DateTime GetLocalTime()
        {
            var baselocaltime = DateTime.Now;
            var currentlocaltime = baselocaltime;

            // TimeDifference starts at 0 until a sync runs. For example, an offset of 1500 turns
            // 12:00:00.000 into 12:00:01.500. A result outside the DateTime range throws, and the
            // unadjusted time is returned instead.
            try
            {
                //保持しているサーバとの時間の差分から同期された時間に変換
                currentlocaltime = baselocaltime.AddMilliseconds(TimeDifference);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }

            return currentlocaltime;

        }
        #endregion

        #region イベント
        /// <summary>
        /// システム時間変更イベント
        /// PC放置中に時間が変わることがあるため、SystemEvents_TimeChangedを使う。
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void SystemEvents_TimeChanged(object sender, EventArgs e)
        {
            // prvTimeChangedTime is seeded when the type is initialized, so a change event that
            // arrives within a second of first use is ignored.
            try
            {
                //前回の実行時間から1000ミリ秒以内は無視する
                var elapsedTicks = Math.Abs(prvTimeChangedTime.Ticks - DateTime.Now.Ticks);

                //前回実行時間を更新
                prvTimeChangedTime = DateTime.Now;

                // A tick is 100 ns, so 1000 * 10000 ticks is one second. Math.Abs keeps the gap
                // positive after the clock moves backwards. The stamp above is updated even for
                // ignored events, so a run of changes less than a second apart stays suppressed
                // until a one-second gap occurs.
                if (elapsedTicks < 1000 * 10000L)
                {
                    return;
                }

                ClsLog.Info(string.Format("システムの時間が変更されました：{0}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")));

                // Called with no context, so the resync is skipped while AppContext.User is null.
                GetServerTime();
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        /// <summary>
        /// サーバとローカルの時間差分を取得する
        /// </summary>
        private static void GetServerTime(
            ApiContext apiContext = null,
            Func<Action, bool> tryApply = null)
        {
            try
            {
                if (apiContext == null)
                {
                    // Without a user there is no version to build a context from, so the existing
                    // offset is kept.
                    if (AppContext.User == null)
                    {
                        ClsLog.Info("ユーザ情報が無いため、サーバの時間を取得できませんでした。");
                        return;
                    }

                    apiContext = new ApiContext(AppContext.User.Version);
                }

                //ローカル時間を日本時間の形で一時保持する
                var CurrentServerDateTime = DateTime.Now;

                //ローカル時間を取得
                var CurrentLocalDateTime = DateTime.Now;

                // Both stamps were taken before the request. A failed call therefore yields an
                // offset near zero, because the fallback stamp was read first. A successful call
                // yields an offset that includes the request's round-trip time.
                if (apiContext != null)
                {
                    //日本時刻を取得
                    var result = apiContext.TimesJstModelCommonVersion.GetCall();

                    if (result.Success && result.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        CurrentServerDateTime = result.Data.time_jst;
                    }
                    else
                    {
                        // フォールバック
                        ClsLog.Info("サーバからの時間の取得に失敗しました。ローカル時間を使用します。");
                    }
                }

                //差分を計算
                var interval = CurrentServerDateTime - CurrentLocalDateTime;

                // Storing the offset is deferred into this closure so that tryApply can decide
                // whether and when it is replaced.
                Action apply = () =>
                {
                    //差分をミリ秒数で保持
                    TimeDifference = interval.TotalMilliseconds;

                    ClsLog.Info(
                        $"Server API Time:[{CurrentServerDateTime.ToString("yyyy/MM/dd HH:mm:ss")}] " +
                        $"Local Time:[{CurrentLocalDateTime.ToString("yyyy/MM/dd HH:mm:ss")}] " +
                        $"差分：[{TimeDifference}ms]");
                };

                if (tryApply == null)
                {
                    apply();
                }
                else
                {
                    tryApply(apply);
                }
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
        }

        #endregion
    }
}
