/*
 * Records the outcome of one availability check: the status, the current version and the required
 * minimum version. It also keeps the login background session that produced the check, so a
 * consumer can tell whether that session is still current before acting on the result.
 */
using System;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Services.Authentication;

internal sealed class ApplicationAvailability
{
    private readonly LoginBackgroundTaskRunner.Session session;

    internal ApplicationAvailability(
        ApplicationAvailabilityStatus status,
        string currentVersion,
        Version minimumVersion,
        LoginBackgroundTaskRunner.Session session)
    {
        Status = status;
        CurrentVersion = currentVersion;
        // A missing minimum stays null. Otherwise the version is formatted with three components,
        // for example 2.1.0.
        MinimumVersion = minimumVersion?.ToString(3);
        this.session = session;
    }

    internal ApplicationAvailabilityStatus Status { get; }
    internal string CurrentVersion { get; }
    internal string MinimumVersion { get; }
    /// <summary>
    /// This asks the session each time. The result becomes false once the runner starts a newer
    /// session, cancels this one, or finds the user no longer current.
    /// </summary>
    internal bool IsCurrent => session.IsCurrent;
    internal bool IsAllowed => Status == ApplicationAvailabilityStatus.Allowed;
}
