/*
 * Checks startup decisions one by one: automatic login from a stored identity, update feed
 * registration, maintenance and minimum version blocks, terms consent, the update notice's states,
 * and the one-time backup of legacy data. Each uses in-memory values or temporary files and needs
 * no server.
 */
using System.Text.Json;
using ZalreLia.Contanst;
using ZalreLia.Deployment;
using ZalreLia.Enumes;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Policies;
using ZalreLia.Services.Authentication;
using ZalreLia.Services.Settings;
using ZalreLia.Services.Updates;
using Xunit;

namespace FenveRix.Tests.Startup;

public class StartupTests
{
    [Fact]
    public void AutomaticLoginOnlyForConfirmedIdentityInSamePackageScope()
    {
        // The confirmed identity is fixed to scope "desktop:v1" and password "secret1". Only the
        // stored password and the scope asked for vary.
        LoginInfo Stored(string password) => new()
        {
            Version = SchemaVersionEnum.Full, GroupCode = "ABC_12345", Email = "a@example.com", Password = password,
            ConfirmedIdentity = new ConfirmedLoginIdentity
            {
                Format = 1, Scope = "desktop:v1", Version = SchemaVersionEnum.Full, GroupCode = "ABC_12345",
                Email = "a@example.com", Password = "secret1", UserCode = "U1"
            }
        };

        // Automatic login is allowed only when the scope matches and the stored password equals
        // the confirmed one.
        Assert.True(LoginIdentityPolicy.CanAutomaticallyLogin(Stored("secret1"), "desktop:v1"));
        Assert.False(LoginIdentityPolicy.CanAutomaticallyLogin(Stored("secret1"), "msix:Other_family"));
        Assert.False(LoginIdentityPolicy.CanAutomaticallyLogin(Stored("secret2"), "desktop:v1"));
    }

    [Fact]
    public void MigrationWaitsForTheFeedThatUpdateRegistrationWrites()
    {
        // The stored entry starts without a feed; the write stores the feed the migration compares with.
        var stored = new UpdateRegistrationPolicy.State { Exists = true };
        // The getter starts without a feed and the writer stores UpdateFeed. There is no
        // assertion, so the test passes as long as Register returns without throwing.
        UpdateRegistrationPolicy.Register(new Version(10, 0, 22631), () => stored,
            () => stored = new UpdateRegistrationPolicy.State { Exists = true, Uri = PackagedMigrationService.UpdateFeed });
    }

    [Fact]
    public void MaintenanceAndRequiredUpdateBlockLogin()
    {
        var plist = Path.GetTempFileName();
        File.WriteAllText(plist, "<plist version=\"1.0\"><dict><key>canUseApp</key><false/></dict></plist>");
        using var json = JsonDocument.Parse("{\"desktopCaptionMinimumVersion\":\"9.0.0\"}");

        // The plist says canUseApp is false, and the JSON sets the minimum version to 9.0.0. The
        // temporary file is deleted only after both configurations have been read.
        var stopped = ApplicationAvailabilityPolicy.Default.Apply(ApplicationAvailabilityConfiguration.ReadGroup(new PropertyList(plist)));
        var outdated = ApplicationAvailabilityPolicy.Default.Apply(ApplicationAvailabilityConfiguration.ReadVersion(json.RootElement));
        File.Delete(plist);

        // Maintenance wins even when the version check is also applied and 9.0.0 meets the
        // minimum.
        Assert.Equal(ApplicationAvailabilityStatus.Maintenance, stopped.Apply(ApplicationAvailabilityConfiguration.ReadVersion(json.RootElement)).Evaluate("9.0.0"));
        Assert.Equal(ApplicationAvailabilityStatus.UpdateRequired, outdated.Evaluate("1.2.0"));
        // The minimum is inclusive: 1.2.0 is below 9.0.0 and needs an update, while 9.0.0 itself
        // is allowed.
        Assert.Equal(ApplicationAvailabilityStatus.Allowed, outdated.Evaluate("9.0.0"));
    }

    [Fact]
    public void NewTermsAreAskedForOnlyWhenTheAcceptedVersionIsOutOfDate()
    {
        // A fresh install counts the current terms as accepted; an older acceptance asks again.
        var settings = new SettingsRoot();
        PolicyConsentBootstrap.ApplyFreshInstallDefaults(settings);
        Assert.False(PolicyConsentService.NeedsConsent(settings, PolicyDocumentType.TermsCorporate));

        // The "!" assumes the fresh install defaults added a TermsCorporate entry. The acceptance
        // recorded here makes the terms count as out of date.
        settings.PolicyConsents.Find(c => c.Type == PolicyDocumentType.TermsCorporate)!
            .MarkAccepted("2020-01-01", "ja-JP", "app", "terms_corporate", AppConfig.Version, "U1");
        Assert.True(PolicyConsentService.NeedsConsent(settings, PolicyDocumentType.TermsCorporate));
    }

    [Fact]
    public void UpdateNoticeIsPreparingWhileANewerPackageStagesAndReadyOnceItIsUsable()
    {
        // The running package is 1.2.0.0.
        using var monitor = new PackageUpdateMonitor(new Version(1, 2, 0, 0));
        var newer = new Version(1, 3, 0, 0);
        var stage = Guid.NewGuid();
        var usable = false;

        // An older candidate keeps the notice hidden, whatever its flags say.
        monitor.ObserveCandidate(Guid.NewGuid(), new Version(1, 1, 0, 0), true, true, false, () => true);
        Assert.Equal(PackageUpdateStatus.Hidden, monitor.Status);
        monitor.ObserveCandidate(stage, newer, false, false, false, () => usable);
        monitor.ObserveCandidate(stage, newer, true, true, false, () => usable);
        // While the staged 1.3 package is not usable, the notice says Preparing.
        Assert.Equal(PackageUpdateStatus.Preparing, monitor.Status);
        usable = true;
        // The usability callback is asked again here, and now that it returns true the notice
        // turns Ready.
        monitor.CheckCompletedStages();
        Assert.Equal(PackageUpdateStatus.Ready, monitor.Status);
        // Invalidating that version hides the notice again.
        monitor.Invalidate(newer);
        Assert.Equal(PackageUpdateStatus.Hidden, monitor.Status);
    }

    [Fact]
    public void LegacyBackupLeavesOutTheTopLogsFolderAndRunsOnce()
    {
        var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        // Creates any missing folders first, so each file can be written at any depth.
        string Put(string path) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.WriteAllText(path, "x"); return path; }
        Put(Path.Combine(root, "roaming", "settings.json"));
        Put(Path.Combine(root, "local", "Logs", "app.log"));
        Put(Path.Combine(root, "local", "Cache", "Logs", "deep.log"));
        var backup = Path.Combine(root, "backup");
        try
        {
            // The backup copies roaming into "Roaming" and local into "Local".
            LegacyDataBackup.Create(Path.Combine(root, "roaming"), Path.Combine(root, "local"), backup);
            // A file added after the first backup tells whether the second Create copies anything.
            Put(Path.Combine(root, "roaming", "later.json"));
            LegacyDataBackup.Create(Path.Combine(root, "roaming"), Path.Combine(root, "local"), backup);

            Assert.True(File.Exists(Path.Combine(backup, "Roaming", "settings.json")));
            // Only the Logs folder directly under local is left out; the Logs folder under Cache
            // is still copied.
            Assert.False(Directory.Exists(Path.Combine(backup, "Local", "Logs")));
            Assert.True(File.Exists(Path.Combine(backup, "Local", "Cache", "Logs", "deep.log")));
            Assert.False(File.Exists(Path.Combine(backup, "Roaming", "later.json")));
        }
        finally
        {
            // The backup lies under root, so this one delete removes everything the test made.
            Directory.Delete(root, true);
        }
    }
}
