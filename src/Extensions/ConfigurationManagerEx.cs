/*
 * Lazily opens a settings file under the user's roaming application data folder and loads two
 * values into static caches: the saved user info, with its identifying fields decrypted, and a
 * last-shown text value. Every getter calls ConfigInit first, so the first access reads the file
 * and later reads are served from the caches. SaveMelvotecLastShowing updates its cache and writes
 * the value to the file as JSON. SaveUserInfo updates the cached user object and writes a copy,
 * with the same fields encrypted, under the UserInfo key.
 */
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Threading;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Security;
using ZalreLia.Models;

namespace ZalreLia.Extensions
{
    public static class ConfigurationManagerEx
    {
        /// <summary>
        /// Null until first use. Once set, it is never reset, so the caches are loaded from the
        /// file only once per process.
        /// </summary>
        private static Configuration Config = null;
        private static UserInfo mUserInfo = null;
        private static string mMelvotecLastShowing = string.Empty;
        static Encoding encoding = Encoding.GetEncoding("UTF-8");
        private static void ConfigInit()
        {
            if (Config == null)
            {
                // Mapped as an exe configuration file with ConfigurationUserLevel.None, so the
                // settings are read from and saved to that file directly.
                var configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"ObnoZa\ObnoZa.exe.config");
                ExeConfigurationFileMap configMap = new ExeConfigurationFileMap();
                configMap.ExeConfigFilename = configPath;
                Config = ConfigurationManager.OpenMappedExeConfiguration(configMap, ConfigurationUserLevel.None);
                // ClearCachedUserInfo does not reset Config. After clearing, GetUserInfoDecryption
                // returns null until SaveUserInfo fills the cache again.
                DeserializeObject();
            }
        }
        #region 【コンフィグ】 特殊処理

        private static void DeserializeObject()
        {
            // A missing key leaves mUserInfo as it was, which is null on the first load.
            var jsonString = Config.AppSettings.Settings["UserInfo"]?.Value;
            try
            {
                if (jsonString != null)
                {
                    var userInfo = JsonConvert.DeserializeObject<UserInfo>(jsonString);
                    if (userInfo != null)
                    {
                        userInfo.GroupCode = EncryptionHelper.Decrypt(userInfo.GroupCode);
                        userInfo.GroupName = EncryptionHelper.Decrypt(userInfo.GroupName);
                        userInfo.UserCode = EncryptionHelper.Decrypt(userInfo.UserCode);
                        userInfo.UserName = EncryptionHelper.Decrypt(userInfo.UserName);
                        userInfo.Password = EncryptionHelper.Decrypt(userInfo.Password);
                        userInfo.Email = EncryptionHelper.Decrypt(userInfo.Email);
                        userInfo.Token = EncryptionHelper.Decrypt(userInfo.Token);
                    }
                    mUserInfo = userInfo;
                }
            }
            catch
            { }

            var melvotecLastShowingJsonString = Config.AppSettings.Settings["MelvotecLastShowing"]?.Value;
            try
            {
                if (melvotecLastShowingJsonString == null)
                {
                    mMelvotecLastShowing = "";
                }
                else
                {
                    // The value is stored as a JSON string literal. Deserializing it removes the
                    // quotes: a stored value of "abc" in quotes yields abc.
                    mMelvotecLastShowing = JsonConvert.DeserializeObject<string>(melvotecLastShowingJsonString);
                }
            }
            catch { }

        }

        #endregion

        #region 【コンフィグ】 公開メソッド
        public static string GetStrValue(string key)
        {
            ConfigInit();
            return mMelvotecLastShowing;
        }

        /// <summary>
        /// A plain appSettings value as written in the file, or null when the key is absent.
        /// </summary>
        public static string? GetAppSetting(string key)
        {
            ConfigInit();
            return Config.AppSettings.Settings[key]?.Value;
        }

        /// <summary>
        /// 【コンフィグ】 UserInfoキーをnullに設定する
        /// </summary>
        internal static void ClearCachedUserInfo()
        {
            // Interlocked.Exchange replaces the reference atomically with respect to other
            // threads.
            Interlocked.Exchange(ref mUserInfo, null);
        }

        /// <summary>
        /// 【コンフィグ】 uerInfo取得
        /// </summary>
        /// <returns></returns>
        public static UserInfo GetUserInfoDecryption()
        {
            ConfigInit();
            return mUserInfo;
        }

        /// <summary>
        /// 【コンフィグ】 UserInfo保存
        /// </summary>
        /// <param name="userInfo"></param>
        public static void SaveUserInfo(this UserInfo userInfo)
        {
            var temp = new UserInfo();
            if (userInfo != null)
            {
                temp.Avatar = userInfo.Avatar;
                temp.CodeColor = userInfo.CodeColor;
                temp.Version = userInfo.Version;
                temp.isListView = userInfo.isListView;
                temp.isLimitParticipant = userInfo.isLimitParticipant;
                temp.isUseWSHttps = userInfo.isUseWSHttps;
                temp.isAutoPassword = userInfo.isAutoPassword;
                temp.isNameShow = userInfo.isNameShow;
                temp.isUseChatGPT = userInfo.isUseChatGPT;
                temp.isUseAutoCorrect = userInfo.isUseAutoCorrect;
                temp.Models = userInfo.Models;
                // The existing cached object is updated field by field. Any caller already holding
                // the reference returned by GetUserInfoDecryption therefore sees the new values.
                if (mUserInfo == null)
                {
                    mUserInfo = new UserInfo();
                }
                mUserInfo.Avatar = userInfo.Avatar;
                mUserInfo.CodeColor = userInfo.CodeColor;
                mUserInfo.Version = userInfo.Version;
                mUserInfo.isListView = userInfo.isListView;
                mUserInfo.isLimitParticipant = userInfo.isLimitParticipant;
                mUserInfo.isUseWSHttps = userInfo.isUseWSHttps;
                mUserInfo.isAutoPassword = userInfo.isAutoPassword;
                mUserInfo.isNameShow = userInfo.isNameShow;
                mUserInfo.isUseChatGPT = userInfo.isUseChatGPT;
                mUserInfo.isUseAutoCorrect = userInfo.isUseAutoCorrect;
                mUserInfo.GroupCode = userInfo.GroupCode;
                mUserInfo.GroupName = userInfo.GroupName;
                mUserInfo.UserCode = userInfo.UserCode;
                mUserInfo.UserName = userInfo.UserName;
                mUserInfo.Password = userInfo.Password;
                mUserInfo.Email = userInfo.Email;
                mUserInfo.Token = userInfo.Token;
                mUserInfo.Models = userInfo.Models;
                temp.GroupCode = EncryptionHelper.Encrypt(mUserInfo.GroupCode);
                temp.GroupName = EncryptionHelper.Encrypt(mUserInfo.GroupName);
                temp.UserCode = EncryptionHelper.Encrypt(mUserInfo.UserCode);
                temp.UserName = EncryptionHelper.Encrypt(mUserInfo.UserName);
                temp.Password = EncryptionHelper.Encrypt(mUserInfo.Password);
                temp.Email = EncryptionHelper.Encrypt(mUserInfo.Email);
                temp.Token = EncryptionHelper.Encrypt(mUserInfo.Token);
                Save("UserInfo", temp);
            }
            else
            {
                // Passing null drops the cached user.
                mUserInfo = null;
            }
        }

        /// <summary>
        /// Aisin研修テキストの最終表示値を保存
        /// </summary>
        /// <param name="val">保存する値</param>
        public static void SaveMelvotecLastShowing(string val)
        {
            mMelvotecLastShowing = val;
            Save("MelvotecLastShowing", val);
        }
        #endregion
        /// <summary>
        /// Serializes any value to JSON, then adds or updates the key and saves the file.
        /// Refreshing appSettings makes later ConfigurationManager reads of that section pick up
        /// the change.
        /// </summary>
        private static void Save<T>(string key, T data)
        {
            ConfigInit();
            if (Config.AppSettings.Settings[key] == null)
            {
                Config.AppSettings.Settings.Add(key, JsonConvert.SerializeObject(data));
            }
            else
            {
                Config.AppSettings.Settings[key].Value = JsonConvert.SerializeObject(data);
            }
            Config.Save();
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
