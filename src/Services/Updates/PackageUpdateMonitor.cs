/*
 * Tracks newer versions of the running package by joining package catalog events with a poll every
 * 30 seconds, and folds both into one PackageUpdateState under a single lock. Start launches a
 * background loop. Each session reads the package identity, subscribes to catalog events, then
 * repeatedly checks pending registration, scans installed packages of the same family, rechecks
 * completed stages and expires stale activities. Every change goes through Mutate, which raises
 * Changed only when the status differs. A revision counter, bumped by catalog events, lets poll
 * results taken before a newer event be dropped.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Management.Deployment;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Services.Updates;

internal sealed class PackageUpdateMonitor : IDisposable, IPackageUpdateStatusSource
{
    /// <summary>
    /// Bumped by every catalog observation and invalidation; poll results apply only while it still
    /// equals the value captured before the poll, so they can't override a newer event.
    /// </summary>
    private long revision;
    /// <summary>
    /// Null until a session reads the running version; Mutate does nothing while it is null.
    /// </summary>
    private PackageUpdateState? state;
    /// <summary>
    /// Identity of the running package, compared ordinally by IsOurPackage.
    /// </summary>
    private string? family;
    private string? publisher;
    /// <summary>
    /// 0 or 1; the Interlocked exchange in Start launches the loop at most once.
    /// </summary>
    private int started;
    private bool disposed;
    private readonly object gate = new();
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Stages that finished successfully but whose package was not yet usable, keyed by activity
    /// id; rechecked until usable or five minutes old.
    /// </summary>
    private readonly Dictionary<Guid, CompletedStage> completed = new();
    internal static PackageUpdateMonitor Instance { get; } = new();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint packageFullNameLength, IntPtr packageFullName);
    private PackageUpdateMonitor() { }
    /// <summary>
    /// Supplies the running version up front, so Mutate works before any session runs; the
    /// session's ??= keeps this state.
    /// </summary>
    internal PackageUpdateMonitor(Version runningVersion) => state = new PackageUpdateState(runningVersion);
    public event EventHandler? Changed;
    public PackageUpdateStatus Status
    {
        // Reports Hidden after Dispose or before the state exists.
        get { lock (gate) return disposed ? PackageUpdateStatus.Hidden : state?.Status ?? PackageUpdateStatus.Hidden; }
    }
    internal void Start()
    {
        if (Interlocked.Exchange(ref started, 1) == 0)
        {
            UpdateDiagnostics.Write(UpdateDiagnosticEvent.MonitorStarting);
            // Runs unawaited; ObserveAsync handles its own failures.
            _ = Task.Run(ObserveAsync);
        }
    }
    private async Task ObserveAsync()
    {
        while (!lifetime.IsCancellationRequested)
        {
            // A session catches its own failures, so a failed session is retried after ten seconds
            // until the lifetime is cancelled.
            await ObserveSessionAsync().ConfigureAwait(false);
            try { await Task.Delay(TimeSpan.FromSeconds(10), lifetime.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }
    private async Task ObserveSessionAsync()
    {
        PackageCatalog? catalog = null;
        try
        {
            if (lifetime.IsCancellationRequested) return;
            uint length = 0;
            // Called with zero length and no buffer only to learn whether the process has package
            // identity; the name is never read.
            int result = GetCurrentPackageFullName(ref length, IntPtr.Zero);
            // The result this code treats as not packaged: cancelling the lifetime ends both loops
            // for good.
            if (result == 15700)
            {
                UpdateDiagnostics.Write(UpdateDiagnosticEvent.NotPackaged);
                lifetime.Cancel();
                return;
            }
            // Any other result aborts the session through the general catch.
            if (result != 122) throw new Win32Exception(result);
            var package = Package.Current;
            lock (gate)
            {
                if (disposed) return;
                family = package.Id.FamilyName;
                publisher = package.Id.Publisher;
                // ??= keeps the existing state across sessions, so a retried session doesn't lose
                // observed activities.
                state ??= new PackageUpdateState(VersionOf(package));
            }
            var manager = new PackageManager();
            while (!lifetime.IsCancellationRequested)
            {
                // Subscription is retried each pass until it succeeds.
                catalog ??= TrySubscribe(VersionOf(package));
                RefreshRegistrationPending(() => PendingPackageRegistration.Query(package.Id.FullName));
                try
                {
                    // Captured before scanning, so ConfirmRegistered drops the result if a catalog
                    // event arrived during the scan.
                    long observed = CaptureRevision();
                    foreach (var installed in manager.FindPackagesForUser(string.Empty, family))
                    {
                        if (IsOurPackage(installed) && IsUsable(installed) && VersionOf(installed) > VersionOf(package))
                        {
                            UpdateDiagnostics.Write(UpdateDiagnosticEvent.PollReady, VersionOf(installed));
                            ConfirmRegistered(VersionOf(installed), observed);
                        }
                    }
                }
                catch (Exception poll)
                {
                    UpdateDiagnostics.Write(UpdateDiagnosticEvent.PollFailed, error: poll);
                }
                CheckCompletedStages();
                Mutate(s => s.Expire(DateTimeOffset.UtcNow));
                await Task.Delay(TimeSpan.FromSeconds(30), lifetime.Token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            UpdateDiagnostics.Write(UpdateDiagnosticEvent.SubscriptionFailed, error: ex);
        }
        finally { Unsubscribe(catalog); }
    }
    /// <summary>
    /// Returns null on failure after unhooking any handlers already attached; the session calls it
    /// again next pass.
    /// </summary>
    private PackageCatalog? TrySubscribe(Version currentVersion)
    {
        PackageCatalog? catalog = null;
        try
        {
            catalog = PackageCatalog.OpenForCurrentUser();
            catalog.PackageStaging += Staging;
            catalog.PackageUpdating += Updating;
            catalog.PackageUninstalling += Uninstalling;
            UpdateDiagnostics.Write(UpdateDiagnosticEvent.Subscribed, currentVersion);
            return catalog;
        }
        catch (Exception ex)
        {
            Unsubscribe(catalog);
            UpdateDiagnostics.Write(UpdateDiagnosticEvent.SubscriptionFailed, error: ex);
            return null;
        }
    }
    private void Unsubscribe(PackageCatalog? catalog)
    {
        if (catalog is null) return;
        // Each removal is tried separately so one failure doesn't leave the other handlers
        // attached.
        try { catalog.PackageStaging -= Staging; } catch { }
        try { catalog.PackageUpdating -= Updating; } catch { }
        try { catalog.PackageUninstalling -= Uninstalling; } catch { }
    }
    internal void RefreshRegistrationPending(Func<bool> query)
    {
        // The query runs outside the lock; a revision change meanwhile means a catalog event is
        // newer, and the result is dropped.
        long observedRevision = CaptureRevision();
        try
        {
            bool pending = query();
            Mutate(s => { if (revision == observedRevision) s.SetRegistrationPending(pending); });
            if (pending) UpdateDiagnostics.Write(UpdateDiagnosticEvent.PendingReady);
        }
        catch (Exception ex)
        {
            UpdateDiagnostics.Write(UpdateDiagnosticEvent.PendingCheckFailed, error: ex);
        }
    }
    /// <summary>
    /// Tolerates null; excludes framework and resource packages and requires the same family and
    /// publisher.
    /// </summary>
    private bool IsOurPackage(Package package) => package is not null && !package.IsFramework && !package.IsResourcePackage && string.Equals(package.Id.FamilyName, family, StringComparison.Ordinal) && string.Equals(package.Id.Publisher, publisher, StringComparison.Ordinal);
    private static bool IsUsable(Package package) { var status = package.Status; return !status.IsPartiallyStaged && status.VerifyIsOK(); }
    /// <summary>
    /// Copies all four version parts so versions compare with the operators of Version.
    /// </summary>
    private static Version VersionOf(Package package) { var v = package.Id.Version; return new Version(v.Major, v.Minor, v.Build, v.Revision); }
    private void Staging(PackageCatalog sender, PackageStagingEventArgs args)
    {
        // Handlers catch everything and log it, since they run on catalog event callbacks.
        try { Observe(args.Package, args.ActivityId, args.IsComplete, args.ErrorCode, false); }
        catch (Exception ex) { LogFailure(ex); }
    }
    private void Updating(PackageCatalog sender, PackageUpdatingEventArgs args)
    {
        try { Observe(args.TargetPackage, args.ActivityId, args.IsComplete, args.ErrorCode, true); }
        catch (Exception ex) { LogFailure(ex); }
    }
    private void Uninstalling(PackageCatalog sender, PackageUninstallingEventArgs args)
    {
        try
        {
            // Only a completed, non-failing removal of our package invalidates its version.
            if (!args.IsComplete || (args.ErrorCode is not null && args.ErrorCode.HResult < 0) || !IsOurPackage(args.Package)) return;
            var version = VersionOf(args.Package);
            UpdateDiagnostics.Write(UpdateDiagnosticEvent.CandidateRemoved, version);
            Invalidate(version);
        }
        catch (Exception ex) { LogFailure(ex); }
    }
    private void Observe(Package? package, Guid activity, bool complete, Exception? error, bool updating)
    {
        if (!IsOurPackage(package!))
        {
            // A package of our family that fails the other checks is logged as rejected.
            if (package is not null && string.Equals(package.Id.FamilyName, family, StringComparison.Ordinal)) UpdateDiagnostics.Write(UpdateDiagnosticEvent.CandidateRejected, VersionOf(package));
            return;
        }
        bool success = error is null || error.HResult >= 0;
        // Only the updating path treats this HResult as deferred, which keeps an already confirmed
        // ready version.
        bool deferred = updating && error?.HResult == unchecked((int)0x80073D02u);
        var version = VersionOf(package!);
        UpdateDiagnostics.Write(updating
            ? (deferred ? UpdateDiagnosticEvent.UpdateDeferred : (!success ? UpdateDiagnosticEvent.UpdateFailed : complete ? UpdateDiagnosticEvent.UpdateCompleted : UpdateDiagnosticEvent.Updating))
            : (!success ? UpdateDiagnosticEvent.StagingFailed : complete ? UpdateDiagnosticEvent.StagingCompleted : UpdateDiagnosticEvent.Staging), version, error);
        // The delegate keeps the package so usability can be rechecked later.
        ObserveCandidate(activity, version, complete, success, deferred, () => IsUsable(package!));
    }
    internal long CaptureRevision() { lock (gate) return revision; }
    internal void ConfirmRegistered(Version version, long observedRevision)
        => Mutate(s => { if (revision == observedRevision) s.ConfirmReady(version); });
    /// <summary>
    /// Called only from within Mutate, so the lock is held.
    /// </summary>
    private void RemoveCandidates(Version version)
    {
        foreach (var key in completed.Where(p => p.Value.Version == version).Select(p => p.Key).ToArray()) completed.Remove(key);
    }
    internal void Invalidate(Version version)
        => Mutate(s => { revision++; RemoveCandidates(version); s.Invalidate(version); });
    internal void ObserveCandidate(Guid activity, Version version, bool complete, bool success, bool deferred, Func<bool> isUsable)
    {
        var now = DateTimeOffset.UtcNow;
        Mutate(s =>
        {
            // Bumped even for versions that aren't newer, so any catalog activity cancels an
            // in-flight poll result.
            revision++;
            if (!s.IsNewer(version)) return;
            if (complete && success) completed[activity] = new CompletedStage(version, isUsable, now);
            if (complete && !success && !deferred) { RemoveCandidates(version); s.Invalidate(version); }
            // A successful completion passes complete as false, keeping the activity active
            // (Preparing) until CheckCompletedStages finds the package usable; failures pass true
            // and remove it.
            s.Observe(activity, version, complete && !success, success, now, deferred);
        });
        // Checked right away, outside the lock, so an already usable package turns Ready without
        // waiting for the poll.
        if (complete && success) CheckCompletedStages();
    }
    internal void CheckCompletedStages(DateTimeOffset? observedNow = null)
    {
        var now = observedNow ?? DateTimeOffset.UtcNow;
        KeyValuePair<Guid, CompletedStage>[] candidates;
        // Snapshot under the lock; IsUsable runs outside it.
        lock (gate) candidates = completed.ToArray();
        foreach (var entry in candidates)
        {
            // Example: a stage seen six minutes ago is expired and dropped without checking
            // usability.
            bool expired = now - entry.Value.Seen > TimeSpan.FromMinutes(5);
            bool usable = false;
            try { if (!expired) usable = entry.Value.IsUsable(); }
            catch (Exception ex) { LogFailure(ex); }
            if (usable || expired)
            {
                Mutate(s =>
                {
                    // The reference check skips an entry that another observation replaced or
                    // removed meanwhile.
                    if (completed.TryGetValue(entry.Key, out var latest) && ReferenceEquals(latest, entry.Value))
                    {
                        completed.Remove(entry.Key);
                        // A usable package completes the activity and confirms the version, making
                        // the status Ready.
                        if (usable) s.Observe(entry.Key, entry.Value.Version, true, true, now);
                        else s.Expire(now);
                    }
                });
            }
        }
    }
    private void Mutate(Action<PackageUpdateState> action)
    {
        bool changed;
        PackageUpdateStatus status;
        lock (gate)
        {
            // After Dispose or before a state exists, nothing changes and no event is raised.
            if (disposed || state is null) return;
            var before = state.Status;
            action(state);
            status = state.Status;
            changed = before != status;
        }
        if (changed)
        {
            UpdateDiagnostics.Write(status == PackageUpdateStatus.Ready ? UpdateDiagnosticEvent.Ready : status == PackageUpdateStatus.Preparing ? UpdateDiagnosticEvent.Preparing : UpdateDiagnosticEvent.Hidden);
            var handler = Changed;
            // Handlers run outside the lock, one at a time, so a throwing handler neither blocks
            // the others nor holds the lock.
            if (handler is not null) foreach (EventHandler item in handler.GetInvocationList()) try { item(this, EventArgs.Empty); } catch (Exception ex) { LogFailure(ex); }
        }
    }
    private static void LogFailure(Exception ex) => UpdateDiagnostics.Write(UpdateDiagnosticEvent.CandidateCheckFailed, error: ex);
    private sealed record CompletedStage(Version Version, Func<bool> IsUsable, DateTimeOffset Seen);
    public void Dispose()
    {
        // Clearing Changed stops notifications; cancellation ends the background loop.
        lock (gate) { if (disposed) return; disposed = true; completed.Clear(); Changed = null; }
        lifetime.Cancel();
    }
}
