/*
 * Runs only in a packaged install and moves the user off the older installed version.
 * ProtectLegacyDataAsync copies the two legacy data folders into the package's local folder on a
 * worker thread. CompleteAsync finishes the move only when startup registration migrated and the
 * registered update feed equals UpdateFeed. Until then it logs a warning and returns, so the next
 * start tries again.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZalreLia.Deployment;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Windows;

namespace ZalreLia.Services.Settings;

internal static class PackagedMigrationService
{
    internal const string UpdateFeed = UpdateRegistrationPolicy.Feed;

    internal static Task ProtectLegacyDataAsync()
    {
        if (!PackageIdentity.IsPackaged) return Task.CompletedTask;
        return Task.Run(() =>
        {
            var roaming = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObnoZa");
            var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObnoZa");
            LegacyDataBackup.Create(roaming, local,
                Path.Combine(Windows.Storage.ApplicationData.Current.LocalFolder.Path, "MsiMigration", "v1"));
        });
    }

    internal static async Task CompleteAsync(string[] arguments)
    {
        if (!PackageIdentity.IsPackaged) return;
        try
        {
            // Builds below 10.0.22000 stop here with only a warning, so nothing is registered or
            // removed.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
            {
                ClsLog.Warn("安全な更新登録にはWindows 11以降が必要です。Windows 10では更新登録と旧MSI版の削除を保留します。");
                return;
            }

            var startupMigrated = await WindowsStartupRegistrationService.MigrateLegacyAsync();
            var feedUri = Windows.ApplicationModel.Package.Current.GetAppInstallerInfo()?.Uri;
            if (feedUri is null)
            {
                // Registration runs on a worker thread. The feed is read again afterwards so the
                // check below sees the new registration.
                await Task.Run(UpdateRegistrationPolicy.Register);
                feedUri = Windows.ApplicationModel.Package.Current.GetAppInstallerInfo()?.Uri;
            }
            // The feed must match exactly under ordinal comparison. Any mismatch keeps the legacy
            // install in place.
            if (!startupMigrated || !string.Equals(feedUri?.AbsoluteUri, UpdateFeed, StringComparison.Ordinal))
            {
                ClsLog.Warn("MSIX migration pending: startup or update-feed registration is not confirmed.");
                return;
            }
            if (App.IsAppExitRequested) return;
            WindowsStartupRegistrationService.CompleteLegacyMigration();
            // An argument made of "--setup-probe=" followed by a 32-digit GUID in format N names
            // the event to set. A missing or malformed argument skips the signal. If the named
            // event does not exist, OpenExisting throws, and the catch below logs it.
            if (Guid.TryParseExact(arguments?.FirstOrDefault(value =>
                    value.StartsWith("--setup-probe=", StringComparison.Ordinal))?["--setup-probe=".Length..],
                "N", out var token))
            {
                using var signal = EventWaitHandle.OpenExisting(
                    @"Local\FenveRix.Setup.Ready." + token.ToString("N"));
                signal.Set();
            }
        }
        catch (Exception ex)
        {
            ClsLog.Warn($"MSIX migration pending ({ex.GetType().Name}, 0x{ex.HResult:X8}).");
        }
    }
}
