using System.Text.Json;
using ZalreLia.Enumes;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Services.Authentication;
using Xunit;

namespace FenveRix.Tests.Startup;

public class StartupTests
{
    [Fact]
    public void AutomaticLoginOnlyForConfirmedIdentityInSamePackageScope()
    {
        LoginInfo Stored(string password) => new()
        {
            Version = SchemaVersionEnum.Full, GroupCode = "ABC_12345", Email = "a@example.com", Password = password,
            ConfirmedIdentity = new ConfirmedLoginIdentity
            {
                Format = 1, Scope = "desktop:v1", Version = SchemaVersionEnum.Full, GroupCode = "ABC_12345",
                Email = "a@example.com", Password = "secret1", UserCode = "U1"
            }
        };

        Assert.True(LoginIdentityPolicy.CanAutomaticallyLogin(Stored("secret1"), "desktop:v1"));
        Assert.False(LoginIdentityPolicy.CanAutomaticallyLogin(Stored("secret1"), "msix:Other_family"));
        Assert.False(LoginIdentityPolicy.CanAutomaticallyLogin(Stored("secret2"), "desktop:v1"));
    }

    [Fact]
    public void MaintenanceAndRequiredUpdateBlockLogin()
    {
        var plist = Path.GetTempFileName();
        File.WriteAllText(plist, "<plist version=\"1.0\"><dict><key>canUseApp</key><false/></dict></plist>");
        using var json = JsonDocument.Parse("{\"desktopCaptionMinimumVersion\":\"9.0.0\"}");

        var stopped = ApplicationAvailabilityPolicy.Default.Apply(ApplicationAvailabilityConfiguration.ReadGroup(new PropertyList(plist)));
        var outdated = ApplicationAvailabilityPolicy.Default.Apply(ApplicationAvailabilityConfiguration.ReadVersion(json.RootElement));
        File.Delete(plist);

        Assert.Equal(ApplicationAvailabilityStatus.Maintenance, stopped.Apply(ApplicationAvailabilityConfiguration.ReadVersion(json.RootElement)).Evaluate("9.0.0"));
        Assert.Equal(ApplicationAvailabilityStatus.UpdateRequired, outdated.Evaluate("1.2.0"));
        Assert.Equal(ApplicationAvailabilityStatus.Allowed, outdated.Evaluate("9.0.0"));
    }
}
