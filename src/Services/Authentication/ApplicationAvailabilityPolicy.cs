/*
 * Holds the effective availability rules, and each one is immutable. Apply merges a partial
 * configuration update into a new policy. Evaluate turns the policy into a status for a given
 * running version. The switch is checked before the version.
 */
using System;

namespace ZalreLia.Services.Authentication;

internal sealed class ApplicationAvailabilityPolicy
{
    /// <summary>
    /// This is the starting point before any configuration is read: the app is usable and has no
    /// minimum version.
    /// </summary>
    internal static readonly ApplicationAvailabilityPolicy Default = new(true, null);

    internal ApplicationAvailabilityPolicy(bool canUseApp, Version minimumVersion)
    {
        CanUseApp = canUseApp;
        MinimumVersion = minimumVersion;
    }

    internal bool CanUseApp { get; }
    internal Version MinimumVersion { get; }

    // Part-level failures retain the rest of the last valid config. Protocol
    // invalidity is expressed by leaving that property's Valid flag false.
    internal ApplicationAvailabilityPolicy Apply(ApplicationAvailabilityConfiguration update)
    {
        // A null switch keeps CanUseApp. A false valid flag keeps MinimumVersion. A valid flag
        // with a null version sets the minimum to null, so a JSON update without the property
        // drops any earlier minimum.
        return update == null ? this : new ApplicationAvailabilityPolicy(
            update.CanUseApp ?? CanUseApp,
            update.MinimumVersionIsValid ? update.MinimumVersion : MinimumVersion);
    }

    internal ApplicationAvailabilityStatus Evaluate(string currentVersion)
    {
        // Maintenance takes precedence, so a disabled app reports Maintenance even when it is also
        // out of date.
        if (!CanUseApp)
            return ApplicationAvailabilityStatus.Maintenance;
        if (MinimumVersion == null)
            return ApplicationAvailabilityStatus.Allowed;
        return ApplicationVersion.TryParse(currentVersion, out var version) &&
            version >= MinimumVersion
                ? ApplicationAvailabilityStatus.Allowed
                : ApplicationAvailabilityStatus.UpdateRequired;
    }
}
