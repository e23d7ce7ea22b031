/*
 * Checks that starting recognition is refused once the stored daily usage is too high. The
 * constructor points AppConfig.RoamingFileName at a temporary folder and Dispose restores it. The
 * AppContext collection keeps these tests from running alongside others that change the same
 * static.
 */
using ZalreLia.Contanst;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Services.Usage;
using Xunit;

namespace FenveRix.Tests.Board;

[Collection("AppContext")]
public class UsageLimitTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("fenverix-board-usage-").FullName;
    private readonly string roaming = AppConfig.RoamingFileName;

    public UsageLimitTests() => AppConfig.RoamingFileName = Path.Combine(root, "roaming");

    public void Dispose()
    {
        AppConfig.RoamingFileName = roaming;
        Directory.Delete(root, true);
    }

    [Fact]
    public void RecognitionStartIsRefusedOnceTheDailyTimeIsUsedUp()
    {
        EncryptedObnoZaDataManager.Update("savedata", data =>
        {
            data.currentDateTime = DateTime.Now;
            // With 3,000,000 ms stored for today, start returns an empty message. After the total
            // is raised to 3,600,001 ms below, the same instance returns the daily limit text.
            data.totalRecognitionMilliseconds = 3_000_000;
        });
        using var usage = new MeasureRecognitionUsageTime(600, 3600, 72000, 3600);
        Assert.Equal("", usage.MeasurementTotalRecognitionStart());
        usage.MeasurementToalRecognitionStop();

        EncryptedObnoZaDataManager.Update("savedata", data => data.totalRecognitionMilliseconds = 3_600_001);
        Assert.Equal(ZalreLia.Properties.Resources.DailyVoiceRecognitionLimitExceeded, usage.MeasurementTotalRecognitionStart());
    }
}
