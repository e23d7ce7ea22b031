/*
 * Decides the update status without locking; the monitor calls it only inside its lock. Status is
 * Ready when a newer version is confirmed or registration is pending, Preparing while any activity
 * is active, otherwise Hidden.
 */
namespace ZalreLia.Services.Updates;

internal enum PackageUpdateStatus
{
    Hidden,
    Preparing,
    Ready,
}

internal sealed class PackageUpdateState
{
    private readonly Version runningVersion;
    private Version? readyVersion;
    private bool registrationPending;
    /// <summary>
    /// Activity id to its version and last time seen; Expire drops entries older than five minutes.
    /// </summary>
    private readonly Dictionary<Guid, (Version Version, DateTimeOffset Seen)> active = new();

    internal PackageUpdateState(Version runningVersion) => this.runningVersion = runningVersion;

    internal bool IsNewer(Version version) => version > runningVersion;

    internal PackageUpdateStatus Status => readyVersion is not null || registrationPending
        ? PackageUpdateStatus.Ready
        : active.Count > 0 ? PackageUpdateStatus.Preparing : PackageUpdateStatus.Hidden;

    internal void Observe(Guid activity, Version version, bool complete, bool success, DateTimeOffset now, bool applicationInUse = false)
    {
        // Versions not newer than the running one are ignored.
        if (version <= runningVersion) return;
        if (complete)
        {
            active.Remove(activity);
            if (success) ConfirmReady(version);
            else if (!applicationInUse && readyVersion == version) readyVersion = null;
            return;
        }
        active[activity] = (version, now);
    }

    internal void ConfirmReady(Version version)
    {
        // Keeps the highest newer version: ready 1.3 stays over 1.2.1, but 1.4 replaces it.
        if (version > runningVersion && (readyVersion is null || version > readyVersion)) readyVersion = version;
    }

    internal void SetRegistrationPending(bool pending) => registrationPending = pending;

    internal void Expire(DateTimeOffset now)
    {
        foreach (var key in active.Where(p => now - p.Value.Seen > TimeSpan.FromMinutes(5)).Select(p => p.Key).ToArray())
            active.Remove(key);
    }

    internal void Invalidate(Version version)
    {
        // Any newer version's removal drops the pending registration flag.
        if (IsNewer(version)) registrationPending = false;
        if (readyVersion == version) readyVersion = null;
        foreach (var key in active.Where(p => p.Value.Version == version).Select(p => p.Key).ToArray())
            active.Remove(key);
    }
}
