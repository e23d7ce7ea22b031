/*
 * Builds the header dictionaries for authenticated API calls, with a "Code" header and an
 * "Access-Token" header. It also records which user object the headers were built for. GetOwner
 * can then map a header set back to that user, but only while its Code header still names that
 * user.
 */
using System;
using System.Collections.Generic;
using ZalreLia.Models;

namespace ZalreLia.Services.Authentication;

public static class AuthenticatedRequestHeaders
{
    internal static UserInfo GetOwner(Dictionary<string, string> headers)
    {
        // Headers from Create carry their own owner. Any other dictionary falls back to the
        // current AppContext.User.
        var owner = headers is SessionHeaders created ? created.Owner : AppContext.User;
        // The owner is returned only if the dictionary's current Code value matches ordinally.
        // Because the dictionary is mutable, editing Code after creation makes GetOwner return
        // null.
        return owner != null && headers.TryGetValue("Code", out var code) &&
            string.Equals(owner.UserCode, code, StringComparison.Ordinal) ? owner : null;
    }

    // Keep the established API shape, but let the calling user take precedence
    // over the mutable AppContext.User property.
    public static Dictionary<string, string> Create(UserInfo user) => new SessionHeaders(user, user?.UserCode)
    {
        ["Code"] = user?.UserCode ?? string.Empty,
        ["Access-Token"] = user?.Token ?? string.Empty
    };

    /// <summary>
    /// The owner is the current AppContext.User, but only when its UserCode equals userCode.
    /// Otherwise the headers have no owner, and GetOwner returns null for them.
    /// </summary>
    public static Dictionary<string, string> Create(string userCode, string accessToken) => new SessionHeaders(AppContext.User, userCode)
    {
        ["Code"] = userCode ?? string.Empty,
        ["Access-Token"] = accessToken ?? string.Empty
    };

    private sealed class SessionHeaders : Dictionary<string, string>
    {
        internal readonly UserInfo Owner;
        internal SessionHeaders(UserInfo user, string code)
        {
            // A null user, or a code that differs from the user's UserCode, leaves Owner null.
            Owner = user != null && string.Equals(user.UserCode, code, StringComparison.Ordinal)
                ? user : null;
        }
    }
}
