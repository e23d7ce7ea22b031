/*
 * Keeps two JSON stores: a list of input suggestions with each entry encrypted separately, and one
 * login record with encrypted fields and an optional encrypted identity confirmation. Read
 * decrypts the whole list, and Write, Filter and IsExistedValue each read the file again to do
 * their work. Login writes go to a temporary file that replaces the target only while
 * AppContext.User is still the same object. Any login read that fails its checks falls back to an
 * empty LoginInfo.
 */
using Newtonsoft.Json;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Security;
using ZalreLia.Models;

namespace ZalreLia.Infrastructure.Storage
{
    /// <summary>
    /// 入力履歴の暗号化保存と、ログイン資格情報の退避・復元を一元化する。
    /// </summary>

    public class RecommendationHelper
    {
        /// <summary>
        /// A missing file is created empty and gives an empty list. Text that cannot be parsed is
        /// logged, also gives an empty list, and the file is left unchanged.
        /// </summary>
        public static List<string> Read(string path)
        {
            if (!File.Exists(path))
            {
                List<string> lines = [];
                File.Create(path).Close();
                return lines;
            }

            List<string> values = [];
            string all = File.ReadAllText(path);

            List<string> storedValues = [];
            try
            {
                storedValues = JsonConvert.DeserializeObject<List<string>>(all);
            }
            catch (Exception ex)
            {
                ClsLog.Error(ex);
            }
            // Empty text deserializes to null, which is why the null check is needed. Decrypt runs
            // outside the try, so its exceptions reach the caller.
            if (storedValues != null) foreach (string s in storedValues) values.Add(EncryptionHelper.Decrypt(s));

            return values;
        }

        /// <summary>
        /// Any exception, or a decrypted record that IsValidStoredLogin rejects, gives a new empty
        /// LoginInfo, so the user has to sign in manually.
        /// </summary>
        public static LoginInfo ReadLoginInfo(string path)
        {
            try
            {
                if (!File.Exists(path)) return new LoginInfo();
                var loginInfo = JsonConvert.DeserializeObject<LoginInfo>(File.ReadAllText(path));
                if (loginInfo == null) return new LoginInfo();

                LoginInfo decrypted = new()
                {
                    Version = loginInfo.Version,
                    GroupCode = EncryptionHelper.Decrypt(loginInfo.GroupCode),
                    Email = EncryptionHelper.Decrypt(loginInfo.Email),
                    Password = EncryptionHelper.Decrypt(loginInfo.Password)
                };
                // A confirmation is used only when it has the dpapi:v1: prefix. One that fails to
                // decrypt or parse is dropped silently, and the login is still checked without
                // ConfirmedIdentity.
                if (!string.IsNullOrEmpty(loginInfo.Confirmation))
                {
                    try
                    {
                        if (loginInfo.Confirmation.StartsWith("dpapi:v1:", StringComparison.Ordinal))
                            decrypted.ConfirmedIdentity = JsonConvert.DeserializeObject<ConfirmedLoginIdentity>(
                                EncryptionHelper.Decrypt(loginInfo.Confirmation));
                    }
                    catch { }
                }
                return Services.Authentication.LoginIdentityPolicy.IsValidStoredLogin(decrypted)
                    ? decrypted
                    : new LoginInfo();
            }
            catch (Exception ex)
            {
                ClsLog.Warn("Stored login could not be read (" + ex.GetType().Name + "); manual login is required.");
                return new LoginInfo();
            }
        }

        /// <summary>
        /// Deletes only the Confirmation property and keeps the other fields. A missing file, text
        /// that is not a JSON object, or a record with no Confirmation all count as success. False
        /// means the rewrite through the temporary file failed.
        /// </summary>
        internal static bool RevokeLoginConfirmation(string path)
        {
            string? temp = null;
            try
            {
                if (!File.Exists(path)) return true;
                Newtonsoft.Json.Linq.JObject? content;
                try { content = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(path)); }
                catch (JsonException) { return true; }
                if (content["Confirmation"] == null) return true;
                content.Remove("Confirmation");
                temp = $"{path}.{Guid.NewGuid():N}.tmp";
                File.WriteAllText(temp, content.ToString(Formatting.None));
                File.Move(temp, path, true);
                return true;
            }
            catch (Exception ex)
            {
                ClsLog.Warn("Stored login confirmation could not be revoked (" + ex.GetType().Name + ").");
                return false;
            }
            finally
            {
                // Removes a temporary file that Move did not consume. After a successful Move
                // nothing is left under that name.
                if (temp != null)
                {
                    try { File.Delete(temp); } catch { }
                }
            }
        }

        public static bool WriteLoginInfo(string path)
        {
            return WriteLoginInfo(path, AppContext.User, false);
        }

        /// <summary>
        /// The record must pass IsValidStoredLogin before it is encrypted. With confirmIdentity
        /// set, a Confirmation is added only when both the policy scope and user.UserCode are
        /// non-blank; otherwise the login is saved without one.
        /// </summary>
        internal static bool WriteLoginInfo(
            string path, UserInfo? user, bool confirmIdentity = false)
        {
            string? temp = null;
            try
            {
                // A stale prompt writer must not resurrect credentials for a
                // newly saved account and password.
                if (user == null || !ReferenceEquals(user, AppContext.User))
                    return false;
                LoginInfo info = new()
                {
                    Version = user.Version,
                    GroupCode = user.GroupCode,
                    Email = user.Email,
                    Password = user.Password
                };
                if (!Services.Authentication.LoginIdentityPolicy.IsValidStoredLogin(info))
                    return false;
                LoginInfo encrypted = new()
                {
                    Version = info.Version,
                    GroupCode = EncryptionHelper.Encrypt(info.GroupCode),
                    Email = EncryptionHelper.Encrypt(info.Email),
                    Password = EncryptionHelper.Encrypt(info.Password)
                };
                string scope = Services.Authentication.LoginIdentityPolicy.CurrentScope();
                if (confirmIdentity && !string.IsNullOrWhiteSpace(scope)
                    && !string.IsNullOrWhiteSpace(user.UserCode))
                {
                    // The confirmation repeats the plaintext credentials together with Scope and
                    // UserCode, and is encrypted as one serialized string.
                    encrypted.Confirmation = EncryptionHelper.Encrypt(JsonConvert.SerializeObject(
                        new ConfirmedLoginIdentity
                        {
                            Format = 1,
                            Scope = scope,
                            Version = info.Version,
                            GroupCode = info.GroupCode,
                            Email = info.Email,
                            Password = info.Password,
                            UserCode = user.UserCode
                        }));
                }
                temp = $"{path}.{Guid.NewGuid():N}.tmp";
                File.WriteAllText(temp, JsonConvert.SerializeObject(encrypted));
                // Checking again between the temporary write and Move keeps the old file intact,
                // and the finally block deletes the unused temporary copy.
                if (!ReferenceEquals(user, AppContext.User))
                    return false; // logged out during encryption
                File.Move(temp, path, true);
                return true;
            }
            catch (Exception ex)
            {
                ClsLog.Warn("Stored login could not be saved (" + ex.GetType().Name + ").");
                return false;
            }
            finally
            {
                if (temp != null)
                {
                    try { File.Delete(temp); } catch { }
                }
            }
        }


        /// <summary>
        /// Appends without checking for duplicates and rewrites the whole file in place. Content
        /// that parses to null, or does not parse as a string array, returns false and is left
        /// untouched, as does any other failure.
        /// </summary>
        public static bool Write(string value, string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    File.Create(path).Close();
                }

                string all = File.ReadAllText(path);

                List<string> values = [];

                if (!string.IsNullOrEmpty(all))
                {
                    try
                    {
                        values = JsonConvert.DeserializeObject<List<string>>(all);
                        if (values == null) return false;
                    }
                    catch (Exception)
                    {

                        ClsLog.Warn("入力候補を読み込めないため、既存データの上書きを中止しました。");
                        return false;

                    }
                }

                values.Add(EncryptionHelper.Encrypt(value));
                string json = JsonConvert.SerializeObject(values);
                File.WriteAllText(path, json);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Case-insensitive prefix match over every decrypted entry. For example "ab" matches "Abc"
        /// but not "xab", and an empty value matches every entry.
        /// </summary>
        public static List<string> Filter(string value, string path)
        {
            value = value.ToLower();
            return Read(path).Where(x => x.ToLower().StartsWith(value)).ToList();
        }

        /// <summary>
        /// Whole-value case-insensitive match, so "Tokyo" equals "tokyo".
        /// </summary>
        public static bool IsExistedValue(string value, string path)
        {
            value = value.ToLower();
            return Read(path).Any(x => x.ToLower().Equals(value));
        }
    }
}
