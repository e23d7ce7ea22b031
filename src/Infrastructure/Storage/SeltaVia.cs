/*
 * Fetches a group's plist configuration from an S3 bucket into a uniquely named temp file, parses
 * it into a fresh YYAppSetting, and publishes it through the static YYAppSettingData. The public
 * loader takes the schema version from the current user and calls the internal overload, whose
 * tryApply callback wraps every write to shared state. Each load takes a new number from
 * _loadGeneration and publishes only while that number is still current, so a later load or a
 * Reset causes earlier results to be dropped. Availability is published first, and the limits are
 * published only after CheckUsageSec accepts them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Services.Networking;

namespace ZalreLia.Infrastructure.Storage
{
    /// <summary>
    /// Holds process-wide settings as static state with no instance data, so every load and reset
    /// acts on the same two fields.
    /// </summary>
    public class SeltaVia
    {
        /// <summary>
        /// Replaced as a whole by Reset or by a successful load, but its availability fields are
        /// also written in place, so a caller holding this reference can see those two fields
        /// change.
        /// </summary>
        private static YYAppSetting _yyAppSettingData = new YYAppSetting();
        /// <summary>
        /// Incremented by Reset and by each load start; a load's results are applied only while
        /// this still equals the value that load took.
        /// </summary>
        private static int _loadGeneration;
        /// <summary>
        /// Returns whichever object is current at call time; callers that keep the result won't see
        /// later replacements.
        /// </summary>
        public static YYAppSetting YYAppSettingData { get => _yyAppSettingData; }

        /// <summary>
        /// このメソッドを実行すると必ずデフォルトの設定をセットする
        /// </summary>
        public static void Reset()
        {
            // 進行中のロードを無効化し、設定をデフォルトに戻します。
            System.Threading.Interlocked.Increment(ref _loadGeneration);
            // The counter is bumped before the swap, so a load that finishes between these two
            // lines already fails its generation check and cannot overwrite the defaults.
            _yyAppSettingData = new YYAppSetting();
        }
        /// <summary>
        /// グループIDに応じてアプリ情報を読み込む
        /// </summary>
        /// <param name="_groupId">グループID</param>
        public static void YYAppSettingLoading(string _groupId)
        {
            var su = AppContext.User;
            // Without a current user nothing happens: the counter isn't bumped, so a load already
            // in flight can still apply.
            if (su == null) return;
            // This callback runs each action at once and reports success, so taking the generation
            // and all publishing happen synchronously within this call.
            YYAppSettingLoading(
                _groupId,
                su.Version,
                apply => { apply(); return true; });
        }

        /// <summary>
        /// appバージョン等を外から注入できるオーバーロード。
        /// tryApply は反映処理(Action)を受け取り、反映した場合に true を返します。
        /// </summary>
        internal static void YYAppSettingLoading(
            string _groupId,
            ZalreLia.Enumes.SchemaVersionEnum version,
            Func<Action, bool> tryApply)
        {
            // Stays 0 unless tryApply actually runs the action; the increment happens inside the
            // callback so it runs under whatever context tryApply provides.
            int generation = 0;
            if (!tryApply(() => generation = System.Threading.Interlocked.Increment(ref _loadGeneration)))
            {
                // A false result means no generation was taken, so nothing is downloaded.
                return;
            }

            CloneS3FilesByGroupId(
                _groupId,
                generation,
                version,
                tryApply);
        }

        private static void CloneS3FilesByGroupId(
            string _groupId,
            int generation,
            ZalreLia.Enumes.SchemaVersionEnum version,
            Func<Action, bool> tryApply)
        {
            // A new GUID per call keeps concurrent loads from sharing a temp file; the N format
            // gives 32 hex digits without dashes.
            string tmpPlistPath = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                $"yy-app-config-{Guid.NewGuid():N}-{"YYProbeAppConfig.plist"}");
            try
            {
                // A null or empty group ID ends the load with nothing applied; the finally block
                // still runs but finds no file.
                if (string.IsNullOrEmpty(_groupId)){
                    return;
                }
                AwsS3OperationExecutor.Execute(s3 =>
                {
                    var request = new Amazon.S3.Model.GetObjectRequest()
                    {
                        BucketName = "yyprobe.appsetting.bycompanyid",
                        Key = _groupId + "/YYProbeAppConfig.plist"
                    };
                    // 一時ファイルに書き出します
                    using var response = s3.GetObjectAsync(request).GetAwaiter().GetResult();
                    using var stream = response.ResponseStream;
                    // FileMode.Create truncates any existing file, and the using declarations
                    // close both streams when the lambda ends, before the file is parsed.
                    using var fileStream = new FileStream(tmpPlistPath, FileMode.Create, FileAccess.Write);
                    stream.CopyTo(fileStream);
                });
                // Runs only if the download returned without throwing; any exception from
                // download, parsing or applying is logged and not rethrown, so callers get no
                // error signal.
                ApplyConfigurationFile(tmpPlistPath, version, generation, tryApply);
            }
            catch (Exception e)
            {
                ClsLog.Error(e);
            }
            finally
            {
                // ダウンロードした設定ファイルが残らないよう、読み込んだ後に必ず削除する
                if (System.IO.File.Exists(tmpPlistPath))
                {
                    System.IO.File.Delete(tmpPlistPath);
                }
            }
        }

        internal static void ApplyConfigurationFile(
            string tmpPlistPath,
            ZalreLia.Enumes.SchemaVersionEnum version,
            int generation,
            Func<Action, bool> tryApply)
        {
            // Reading through dynamic treats each key as a member; a read or conversion that
            // throws is caught below and replaced by a default.
            dynamic root = PropertyList.Load(tmpPlistPath);
            var tempSetteing = new YYAppSetting();
            tempSetteing.AvailabilityConfiguration = ZalreLia.Services.Authentication.ApplicationAvailabilityConfiguration.ReadGroup((PropertyList)root);
            // A missing CanUseApp value counts as allowed.
            tempSetteing.canUseApp = tempSetteing.AvailabilityConfiguration.CanUseApp.GetValueOrDefault(true);

            // 世代が一致する場合のみ共有静的フィールドを更新する
            tryApply(() =>
            {
                // Availability is written into the current object in place, before any limit is
                // read, so it takes effect even if the limits below are later rejected.
                if (generation == System.Threading.Volatile.Read(ref _loadGeneration))
                {
                    _yyAppSettingData.canUseApp = tempSetteing.canUseApp;
                    _yyAppSettingData.AvailabilityConfiguration = tempSetteing.AvailabilityConfiguration;
                }
            });

            try
            {
                // Each key is read on its own, so one bad entry only defaults that field; for
                // example, an unreadable useLatestLong gives false, though a new YYAppSetting
                // starts with true.
                tempSetteing.enableUseEnhancedMode = root.enableUseEnhancedMode;
            }
            catch
            {
                tempSetteing.enableUseEnhancedMode = true;
            }
            try
            {
                tempSetteing.useLatestLong = root.useLatestLong;
            }
            catch
            {
                tempSetteing.useLatestLong = false;
            }

            try
            {
                tempSetteing.sendVoiceData = root.sendVoiceData;
            }
            catch
            {
                tempSetteing.sendVoiceData = false;
            }

            try
            {
                tempSetteing.chatGPTSentenceLength = root.chatGPTSentenceLength;
            }
            catch
            {
                tempSetteing.chatGPTSentenceLength = 150;     // chat gptで生成する文章の長さ
            }

            try
            {
                tempSetteing.maxRecordingSecDiarizationPerDay = root.maxConversationModeRecordingSecPerDay;
            }
            catch
            {
                tempSetteing.maxRecordingSecDiarizationPerDay = 2 * 60 * 60;  // 話者分離の１日の上限時間[秒]
            }
            // Lite users read the liteUser keys; every other schema version reads the company
            // keys.
            if (version == ZalreLia.Enumes.SchemaVersionEnum.Lite)
            {
                try
                {
                    // The three recording limits share one try, so if any one fails, all three
                    // fall back, including values already read; for example, an unreadable
                    // liteUserMaxRecordingSecPerMonth also resets a valid per-recording value to
                    // 7200.
                    tempSetteing.maxRecordingSec = root.liteUserMaxRecordingSec;
                    tempSetteing.maxRecordingSecPerDay = root.liteUserMaxRecordingSecPerDay;
                    tempSetteing.maxRecordingSecPerMonth = root.liteUserMaxRecordingSecPerMonth;
                }
                catch
                {
                    tempSetteing.maxRecordingSec = 2 * 60 * 60;  // Liteユーザの一発あたりの上限時間[秒]
                    tempSetteing.maxRecordingSecPerDay = 2 * 60 * 60;  // Liteユーザの1日の上限時間[秒]
                    tempSetteing.maxRecordingSecPerMonth = 20 * 60 * 60; // Liteユーザの一ヵ月の上限時間[秒]
                }
                try
                {
                    tempSetteing.chatGPTCountPerMonth = root.liteUserChatGPTCountPerMonth;
                }
                catch
                {
                    tempSetteing.chatGPTCountPerMonth = 2000;
                }
                try
                {
                    tempSetteing.chatGPTCountPerDay = root.liteUserChatGPTCountPerDay;
                }
                catch
                {
                    tempSetteing.chatGPTCountPerDay = 100;
                }
            }
            else
            {
                try
                {
                    // Same all-or-nothing rule as the Lite branch.
                    tempSetteing.maxRecordingSec = root.companyUserMaxRecordingSec;
                    tempSetteing.maxRecordingSecPerDay = root.companyUserMaxRecordingSecPerDay;
                    tempSetteing.maxRecordingSecPerMonth = root.companyUserMaxRecordingSecPerMonth;
                }
                catch
                {
                    // Company fallbacks: 2*60*60 = 7200 s per recording, 24*60*60 = 86400 s per
                    // day, 5*24*60*60 = 432000 s per month.
                    tempSetteing.maxRecordingSec = 2 * 60 * 60;
                    tempSetteing.maxRecordingSecPerDay = 24 * 60 * 60;
                    tempSetteing.maxRecordingSecPerMonth = 5 * 24 * 60 * 60;
                }
                try
                {
                    // The key names read here are compayUserChatGPTCountPerMonth and
                    // compayUserChatGPTCountPerDay exactly; any other name leaves the fallbacks of
                    // 4000 and 200.
                    tempSetteing.chatGPTCountPerMonth = root.compayUserChatGPTCountPerMonth;
                }
                catch
                {
                    tempSetteing.chatGPTCountPerMonth = 4000;
                }
                try
                {
                    tempSetteing.chatGPTCountPerDay = root.compayUserChatGPTCountPerDay;
                }
                catch
                {
                    tempSetteing.chatGPTCountPerDay = 200;
                }
            }

            try
            {
                // A true result from CheckUsageSec means the limits are rejected: the whole parsed
                // object, feature flags included, is discarded and the current settings stay.
                if (ZalreLia.Services.Usage.CheckUsageTime.CheckUsageSec(tempSetteing.maxRecordingSec, tempSetteing.maxRecordingSecPerDay, tempSetteing.maxRecordingSecPerMonth))
                {
                    // The logged values are those of the settings still in use, not the rejected
                    // ones.
                    ClsLog.Error("YYProbeAppConfig.plistの値が異常です。デフォルト値を使用します。" + System.Environment.NewLine + string.Format("連続音声認識デフォルト値：{0}, 1日の使用時間：デフォルト値：{1}, 1カ月の使用時間デフォルト値：{2}", _yyAppSettingData.maxRecordingSec.ToString(), _yyAppSettingData.maxRecordingSecPerDay.ToString(), _yyAppSettingData.maxRecordingSecPerMonth.ToString()));
                }
                else
                {
                    // 世代が一致する場合のみ共有静的フィールドを更新する
                    tryApply(() =>
                    {
                        if (generation == System.Threading.Volatile.Read(ref _loadGeneration))
                        {
                            // Swaps the reference as a whole, so a reader that fetches it
                            // afterwards gets every limit and flag from this load together.
                            _yyAppSettingData = tempSetteing;
                        }
                    });
                }
            }
            catch(Exception ex)
            {
                // An exception from the check is logged with the current values and leaves them in
                // place, apart from availability, which was already applied above.
                string strFoo = "YYProbeAppConfig.plistの値チェック中にエラーが発生しました。デフォルト値を使用します。" + System.Environment.NewLine + string.Format("連続音声認識デフォルト値：{0}, 1日の使用時間デフォルト値：{1}, 1カ月の使用時間デフォルト値：{2}", _yyAppSettingData.maxRecordingSec.ToString(), _yyAppSettingData.maxRecordingSecPerDay.ToString(), _yyAppSettingData.maxRecordingSecPerMonth.ToString());
                ClsLog.Error(ex, strFoo);
            }
        }

        /// <summary>
        /// アプリケーション設定クラス
        /// </summary>
        public class YYAppSetting
        {
            /// <summary>
            /// Left null in a new instance; only a load sets it.
            /// </summary>
            internal ZalreLia.Services.Authentication.ApplicationAvailabilityConfiguration AvailabilityConfiguration;
            public bool canUseApp = true;     // プロダクト全体を利用可としますか？
            public bool enableUseEnhancedMode = true;      // 機能拡張モードを利用可とするか
            public double maxRecordingSec = 3600;     // １発話あたりの利用可能時間
            public double maxRecordingSecPerDay = 3600 * 2;     // 一日あたりの利用可能時間
            public double maxRecordingSecPerMonth = 3600 * 20;  // 一ヶ月あたりの利用可能時間
            public bool useLatestLong = true;
            public bool sendVoiceData = true;               // 音声データを送るか
            public double chatGPTSentenceLength = 150;          // chat gptで生成する文章の長さ
            public double chatGPTCountPerMonth = 2000;                  // １ヶ月で利用できるchat gptのアクセスする回数
            public double chatGPTCountPerDay = 100;                  // １日で利用できるchat gptのアクセスする回数
            public double maxRecordingSecDiarizationPerDay = 3600 * 2;     // 話者分離機能が使用できて、1日の利用可能時間
        }
    }
}
