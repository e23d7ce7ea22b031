/*
 * Runs the background work that follows a sign-in and turns its results into an availability
 * verdict for the app. CheckApplicationAvailabilityAsync loads settings and version rules in one
 * runner session, then merges them into cached policies. Start runs notifications, the version
 * report, time setup and dictionary sync in another session. Both sessions check that
 * AppContext.User is still the same object, so work from an earlier sign-in is not applied. Cancel
 * stops the runner and resets the shared stores.
 */
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Services.Time;
using ZalreLia.Contanst;
using ZalreLia.Enumes;
using System.Net;

namespace ZalreLia.Services.Authentication;

internal static class PostLoginInitializationService
{
    /// <summary>
    /// One runner is shared by both entry points, so every session and every Cancel call goes
    /// through the same instance.
    /// </summary>
    private static readonly LoginBackgroundTaskRunner Runner = new LoginBackgroundTaskRunner();
    /// <summary>
    /// Holds one policy per schema and group. Each check folds the latest settings into the stored
    /// policy, so the effect of earlier checks carries over to later ones.
    /// </summary>
    private static readonly Dictionary<(SchemaVersionEnum Schema, string Group), ApplicationAvailabilityPolicy> AvailabilityPolicies = new();
    /// <summary>
    /// Holds only the version part shared by all groups. Each check folds new version settings into
    /// it, and it supplies the MinimumVersion of every result.
    /// </summary>
    private static ApplicationAvailabilityPolicy commonVersionPolicy = ApplicationAvailabilityPolicy.Default;

    /// <summary>
    /// Stops pending session work and dictionary sync, then clears cached notifications so the next
    /// user starts empty.
    /// </summary>
    public static void Cancel()
    {
        Runner.Cancel();
        DictionaryStore.CancelSynchronization();
        NotificationStore.Reset();
    }

    /// <summary>
    /// Uses the default settings load, which goes through SeltaVia, and reads version
    /// rules from DesktopVersionPolicyStore.
    /// </summary>
    internal static Task<ApplicationAvailability> CheckApplicationAvailabilityAsync(UserInfo user)
    {
        return CheckApplicationAvailabilityAsync(
            user,
            loadSettings: null,
            loadVersionSettings: DesktopVersionPolicyStore.Load);
    }

    internal static async Task<ApplicationAvailability> CheckApplicationAvailabilityAsync(
        UserInfo user,
        Action<LoginBackgroundTaskRunner.Session> loadSettings,
        Func<ApplicationAvailabilityConfiguration> loadVersionSettings)
    {
        if (user == null)
        {
            throw new ArgumentNullException(nameof(user));
        }

        if (loadVersionSettings == null)
        {
            throw new ArgumentNullException(nameof(loadVersionSettings));
        }

        var schema = user.Version;
        // The Lite schema always uses one fixed group key; other schemas use the user's group
        // code, with a null code treated as the empty string.
        var group = schema == SchemaVersionEnum.Lite ? "deh_12345" : user.GroupCode ?? string.Empty;
        // Stays null unless the version task applies its result, and a null update is passed to
        // Apply unchanged.
        ApplicationAvailabilityConfiguration versionUpdate = null;

        // The predicate compares by reference, so a later sign-in that sets a different UserInfo
        // makes this session's TryApply calls stop taking effect.
        var session = Runner.Start(
            () => ReferenceEquals(AppContext.User, user),
            ex => ClsLog.Error(ex),
            current =>
            {
                // If the session is no longer current, the settings are not reset and none are
                // loaded.
                if (!current.TryApply(SeltaVia.Reset))
                {
                    return Task.CompletedTask;
                }

                if (loadSettings != null)
                {
                    loadSettings(current);
                }
                else
                {
                    SeltaVia.YYAppSettingLoading(group, schema, current.TryApply);
                }

                return Task.CompletedTask;
            },
            current =>
            {
                var update = loadVersionSettings();
                // The version settings are loaded outside TryApply and are only stored if the
                // session is still current.
                _ = current.TryApply(() => versionUpdate = update);
                return Task.CompletedTask;
            });

        // Both tasks must finish before the policies are merged, because the merge reads the
        // loaded settings and versionUpdate.
        await session.Completion.ConfigureAwait(false);
        ApplicationAvailability result = null;
        // If the session is stale, this block does not run and the method returns null.
        _ = session.TryApply(() =>
        {
            var policyKey = (schema, group);
            if (!AvailabilityPolicies.TryGetValue(policyKey, out var policy))
            {
                policy = ApplicationAvailabilityPolicy.Default;
            }

            policy = policy.Apply(SeltaVia.YYAppSettingData.AvailabilityConfiguration);
            AvailabilityPolicies[policyKey] = policy;
            commonVersionPolicy = commonVersionPolicy.Apply(versionUpdate);
            // Combines the group's CanUseApp with the shared MinimumVersion, then evaluates the
            // running AppConfig.Version against it.
            policy = new ApplicationAvailabilityPolicy(policy.CanUseApp, commonVersionPolicy.MinimumVersion);
            // Copies the verdict back into the settings so code that reads canUseApp sees the same
            // result.
            SeltaVia.YYAppSettingData.canUseApp = policy.CanUseApp;
            result = new ApplicationAvailability(
                policy.Evaluate(AppConfig.Version),
                AppConfig.Version,
                policy.MinimumVersion,
                session);
        });
        return result;
    }

    public static LoginBackgroundTaskRunner.Session Start(
        UserInfo user,
        ApiContext apiContext,
        Action<LoginBackgroundTaskRunner.Session> notificationsLoaded,
        Action<LoginBackgroundTaskRunner.Session, string, bool> versionUpdateFailed,
        Action<LoginBackgroundTaskRunner.Session> dictionariesSynchronized)
    {
        if (user == null)
        {
            throw new ArgumentNullException(nameof(user));
        }

        // Dictionary sync starts before the runner, so it is already under way while the other
        // tasks start.
        var dictionarySync = DictionaryStore.SynchronizeForUserAsync(
            user,
            atLogin: true,
            onSynchronized: dictionariesSynchronized);

        // The last task returns the sync task that is already running, so the session also waits
        // for dictionary sync.
        return Runner.Start(
            () => ReferenceEquals(AppContext.User, user),
            ex => ClsLog.Error(ex), 
            async session =>
            {
                // The callback fires only when the refresh returns true and the session still
                // belongs to this user.
                if (await NotificationStore.GetOrRefreshAsync(user).ConfigureAwait(false) && session.IsCurrent)
                {
                    notificationsLoaded?.Invoke(session);
                }
            },
            session =>
            {
                UpdateUserVersion(user, apiContext, session, versionUpdateFailed);
                return Task.CompletedTask;
            },
            session =>
            {
                TimeManager.InitializeTime(apiContext, session.TryApply);
                return Task.CompletedTask;
            },
            _ => dictionarySync);
    }

    private static void UpdateUserVersion(
        UserInfo user,
        ApiContext apiContext,
        LoginBackgroundTaskRunner.Session session,
        Action<LoginBackgroundTaskRunner.Session, string, bool> failed)
    {
        if (apiContext == null || string.IsNullOrEmpty(user.UserCode))
        {
            return;
        }

        // Reports the running version for this user code; the call blocks until the response
        // arrives.
        var result = apiContext.UpdateUserVersionCommonVersion.PostCall(
            "\"user_code\":\"{0}\",\"usage_version\":\"{1}\"",
            user.UserCode,
            AppConfig.Version);

        // The response is dropped if another sign-in replaced this user while the call was
        // running.
        if (!session.IsCurrent)
        {
            return;
        }

        // A 407 response calls back with no message and the flag set to true. Any other status
        // that is not OK logs the error and calls back with either a known server message or the
        // common one; OK calls nothing.
        if (result.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
        {
            failed?.Invoke(session, null, true);
        }
        else if (result.StatusCode != HttpStatusCode.OK)
        {
            ClsLog.Error("API - " + result.StatusCode + " - " + result.Message);
            failed?.Invoke(
                session,
                MessageDefault.ResponseMessages.Contains(result.Message) ? result.Message : MessageDefault.CommonMessage,
                false);
        }
    }
}
