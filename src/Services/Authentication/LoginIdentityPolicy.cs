/*
 * Decides which stored or returned login data can be trusted for sign-in. It resolves a typed
 * group name to a group ID and checks a saved login's shape for its schema version. It also
 * matches a login response to the requested account. Before automatic sign-in, it checks that the
 * saved credentials equal the identity confirmed earlier in the same package scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.ApplicationModel;
using ZalreLia.Infrastructure.Windows;
using ZalreLia.Models;
using ZalreLia.Enumes;
using KeyStrings = ZalreLia.Properties.Resources;

namespace ZalreLia.Services.Authentication;

internal static class LoginIdentityPolicy
{
    // An ordinal duplicate is ambiguous rather than choosing an arbitrary key.
    internal static string ResolveGroupId(string input,
        IEnumerable<KeyValuePair<string, string>> candidates)
    {
        // Null input is treated as empty and surrounding spaces are ignored. The lookup matches
        // candidate values exactly, by ordinal comparison.
        input = input?.Trim() ?? string.Empty;
        var matches = candidates.Where(item => string.Equals(item.Value, input, StringComparison.Ordinal))
            .Select(item => item.Key).Distinct(StringComparer.Ordinal).Take(2).ToArray();
        // If two different keys carry the matched value, the result is null. For example,
        // {A:"Tokyo", B:"Tokyo"} with "Tokyo" gives null, while {A:"Tokyo"} with " Tokyo " gives
        // "A".
        if (matches.Length > 1) return null;
        if (matches.Length == 1) return matches[0];
        // Unmatched input is used as the ID itself, unless it contains '*'.
        return input.Contains('*') ? null : input;
    }

    internal static bool IsValidStoredLogin(LoginInfo info) =>
        info != null && !string.IsNullOrWhiteSpace(info.GroupCode) &&
        !string.IsNullOrWhiteSpace(info.Email) && !string.IsNullOrEmpty(info.Password) &&
        (info.Version == SchemaVersionEnum.Lite ? info.GroupCode == "deh_12345" :
            info.Version == SchemaVersionEnum.ObnoZa2019 ? info.GroupCode == "EQU_75167" :
            info.Version == SchemaVersionEnum.Full && info.GroupCode != "EQU_75167" &&
                !info.GroupCode.Contains('*'));

    internal static bool MatchesResponse(string requestedEmail, LoginModel response,
        string expectedUserCode = null)
    {
        return !string.IsNullOrWhiteSpace(requestedEmail) && response != null &&
            !string.IsNullOrWhiteSpace(response.code) &&
            string.Equals(requestedEmail.Trim(), response.email?.Trim(),
                StringComparison.OrdinalIgnoreCase) &&
            (expectedUserCode == null || string.Equals(expectedUserCode, response.code, StringComparison.Ordinal));
    }

    // The scope is the process package identity.
    internal static string CurrentScope()
    {
        try
        {
            // Null means the packaging state is unknown, and CanAutomaticallyLogin then refuses.
            // Package.Current is read only after packaging has been confirmed.
            if (!PackageIdentity.TryGetIsPackaged(out var isPackaged))
                return null;
            return !isPackaged ? "desktop:v1" : "msix:" + Package.Current.Id.FamilyName;
        }
        catch
        {
            return null;
        }
    }

    internal static bool CanAutomaticallyLogin(LoginInfo info, string scope)
    {
        var confirmed = info?.ConfirmedIdentity;
        // Only format 1 is accepted. The scope must match the current process, and version, group
        // code, email and password must all equal the confirmed copy ordinally, so a changed
        // password or a differently cased email blocks automatic sign-in.
        return IsValidStoredLogin(info) && confirmed != null && confirmed.Format == 1 &&
            !string.IsNullOrWhiteSpace(scope) && scope == confirmed.Scope &&
            !string.IsNullOrWhiteSpace(confirmed.UserCode) &&
            info.Version == confirmed.Version && string.Equals(info.GroupCode, confirmed.GroupCode, StringComparison.Ordinal) &&
            string.Equals(info.Email, confirmed.Email, StringComparison.Ordinal) &&
            string.Equals(info.Password, confirmed.Password, StringComparison.Ordinal);
    }

    internal static bool MatchesConfirmedUser(LoginInfo info, UserInfo user, string scope) =>
        CanAutomaticallyLogin(info, scope) && user != null && info.Version == user.Version &&
            info.GroupCode == user.GroupCode && info.Password == user.Password &&
            MatchesResponse(info.Email, new LoginModel { email = user.Email, code = user.UserCode },
                info.ConfirmedIdentity.UserCode);

    internal static string Message(string key) =>
        KeyStrings.ResourceManager.GetString(key, KeyStrings.Culture);
}
