/*
 * Keeps an in-memory map from caller-chosen keys to meeting passwords, which can be saved to and
 * reloaded from ChannelSessionStore for each user code. The map is static, so every caller shares
 * it. Exists separately posts a password check with an empty password to the server.
 */
using System.Collections.Generic;
using System.Net;
using ZalreLia.Models;
using ZalreLia.Infrastructure.Storage;

namespace ZalreLia.Services.Meetings
{
    internal static class MeetingPasswordService
    {
        private static Dictionary<string, string> savedPasswords = new Dictionary<string, string>();

        /// <summary>
        /// Returns true only for a successful OK response. Any other status, and any exception
        /// (including a null response), yields false.
        /// </summary>
        public static bool Exists(ApiContext apiContext, string meetingId, string userCode)
        {
            try
            {
                Result<PasswordCheckingRequestModel> response =
                    apiContext.PasswordCheckingRequestFullVersion.PostCall("\"user_code\":\"{0}\",\"meeting_id\":\"{1}\",\"password\":\"{2}\"", userCode, meetingId, string.Empty);
                if (response.Success && response.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public static bool ContainsSavedPassword(string key)
        {
            return savedPasswords.ContainsKey(key);
        }

        public static void StorePassword(string key, string password)
        {
            savedPasswords[key] = password;
        }

        public static void RemovePassword(string key)
        {
            if (savedPasswords.ContainsKey(key))
            {
                savedPasswords.Remove(key);
            }
        }

        /// <summary>
        /// A missing key returns an empty string, so a missing entry and an empty saved password
        /// look the same here.
        /// </summary>
        public static string GetSavedPassword(string key)
        {
            if (!savedPasswords.ContainsKey(key))
            {
                return string.Empty;
            }
            return savedPasswords[key];
        }

        public static void ClearSavedPasswords()
        {
            savedPasswords.Clear();
        }

        public static void SaveToLocalStore(string userCode)
        {
            ChannelSessionStore.Insert(userCode, savedPasswords);
        }

        public static void ReadFromLocalStore(string userCode)
        {
            // Replaces the whole map with what the store returns for this user, discarding any
            // entries not yet saved.
            savedPasswords = ChannelSessionStore.Select(userCode);
        }
    }
}
