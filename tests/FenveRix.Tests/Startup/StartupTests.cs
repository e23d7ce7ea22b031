using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZalreLia;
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

    [Fact]
    public void DeepLinkArgumentFillsMeetingAndGroup()
    {
        LaunchArguments.ReadDeepLink(new[]
        {
            "fenverix://join?meetingId=" + Uri.EscapeDataString(Encrypt("m-42")) + "&gCode=" + Uri.EscapeDataString(Encrypt("ABC_12345"))
        });

        Assert.Equal("m-42", DeepLinkInfo.MeetingId);
        Assert.Equal("ABC_12345", DeepLinkInfo.GroupCode);
    }

    [Fact]
    public async Task SecondLaunchNoticeReachesRunningCopy()
    {
        var pipe = "FenveRixTest" + Guid.NewGuid().ToString("N");
        var notified = new TaskCompletionSource();
        using var stop = new CancellationTokenSource();
        var server = SingleInstancePipe.ListenAsync(pipe, () => notified.TrySetResult(), stop.Token);

        SingleInstancePipe.Send(pipe);

        await notified.Task.WaitAsync(TimeSpan.FromSeconds(10));
        stop.Cancel();
        await server;
    }

    /// <summary>OpenSSL "Salted__" AES-256-CBC with the MD5 key derivation, as the deep-link sender produces it.</summary>
    private static string Encrypt(string text)
    {
        var salt = RandomNumberGenerator.GetBytes(8);
        var password = Encoding.UTF8.GetBytes("<DEEP_LINK_DECRYPTION_KEY>");
        var material = new List<byte>();
        var block = Array.Empty<byte>();
        while (material.Count < 48)
        {
            block = MD5.HashData(block.Concat(password).Concat(salt).ToArray());
            material.AddRange(block);
        }

        using var aes = Aes.Create();
        aes.Key = material.Take(32).ToArray();
        aes.IV = material.Skip(32).Take(16).ToArray();
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV);
        return Convert.ToBase64String(Encoding.ASCII.GetBytes("Salted__").Concat(salt).Concat(cipher).ToArray());
    }
}
