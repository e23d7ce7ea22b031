/*
 * Covers base services in two classes. FoundationStorageTests redirects AppConfig.RoamingFileName
 * to a temporary folder for each test inside the AppContext collection. It checks the encrypted
 * save file, encryption under parallel use, and PList round trips. FoundationRuleTests uses no
 * files and checks edition addresses, language names, paging, usage limits and login matching.
 */
using ZalreLia.Contanst;
using ZalreLia.Enumes;
using ZalreLia.Extensions;
using ZalreLia.Infrastructure.Security;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Services.Authentication;
using ZalreLia.Services.Usage;
using ZalreLia.Speech.Streaming;
using Xunit;

namespace FenveRix.Tests.Foundation;

[Collection("AppContext")]
public class FoundationStorageTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("fenverix-foundation-").FullName;
    private readonly string roaming = AppConfig.RoamingFileName;

    public FoundationStorageTests() => AppConfig.RoamingFileName = Path.Combine(root, "roaming");

    public void Dispose()
    {
        AppConfig.RoamingFileName = roaming;
        Directory.Delete(root, true);
    }

    [Fact]
    public void UsageTotalsAreStoredEncryptedAndADamagedFileCountsAsNone()
    {
        var file = Path.Combine(EncryptedObnoZaDataManager.FolderPath, "savedata.dat");
        EncryptedObnoZaDataManager.Update("savedata", data => data.totalRecognitionMillisecondsPerMonth = 5000);

        Assert.Equal(5000, EncryptedObnoZaDataManager.Load<ObnoZaSaveData>("savedata")!.totalRecognitionMillisecondsPerMonth);
        // The number written must not appear as plain text in the file.
        Assert.DoesNotContain("5000", File.ReadAllText(file));

        File.WriteAllText(file, "damaged");
        // A file that cannot be read back loads as null instead of throwing.
        Assert.Null(EncryptedObnoZaDataManager.Load<ObnoZaSaveData>("savedata"));
    }

    [Fact]
    public void StoredDataEncryptedOnSeveralThreadsAtOnceReadsBack()
    {
        // Two stores with their own keys written and read at the same time, as two threads do.
        var mixedUp = 0;
        // Runs 4000 round trips on up to 8 threads, alternating two keys, so any state shared
        // between calls would garble some results. Interlocked keeps concurrent misses from being
        // lost.
        Parallel.For(0, 4000, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i =>
        {
            var key = i % 2 == 0 ? "key-one" : "key-two";
            var text = "{\"total\":" + i + "}";
            if (EncryptionHelper.decrypt2(EncryptionHelper.encrypt2(text, key), key) != text)
                Interlocked.Increment(ref mixedUp);
        });
        Assert.Equal(0, mixedUp);
    }

    [Fact]
    public void PListWritesAndReadsBackDictionaryEntries()
    {
        var path = Path.Combine(root, "UserDictionary.plist");
        var written = new PList();
        written["apple"] = new { Reading = "ringo", Priority = true, IsEnable = false, Count = 3 };
        written.Save(path);

        var read = new PList(path);
        dynamic entry = read["apple"];

        Assert.Equal("ringo", (string)entry["Reading"]);
        Assert.True((bool)entry["Priority"]);
        Assert.False((bool)entry["IsEnable"]);
        // Integers come back as 64-bit values, so the count is read as long.
        Assert.Equal(3L, (long)entry["Count"]);
        Assert.Equal(["apple"], read.Select(pair => pair.Key));
    }
}

public class FoundationRuleTests
{
    [Fact]
    public void EachEditionHasItsApiAndSocketAddress()
    {
        Assert.Equal(ApiConst.FullVersion.URL, SchemaVersionEnum.Full.GetUrl());
        Assert.Equal(ApiConst.LiteVersion.URL, SchemaVersionEnum.V1.GetUrl());
        Assert.Equal("https://legacy.service.example/api/v1/groups/check/ipaddress/", new Model<CheckIPAddressModel>(SchemaVersionEnum.ObnoZa2019).RequestUrl);
        // The socket address is the Full edition's SocketUrl, with meeting_id and user_code filled
        // from the two arguments and a fixed connection_type.
        Assert.Equal(ApiConst.FullVersion.SocketUrl + "meeting_id=m1&user_code=u1&connection_type=yydesktop",
            new SocketDataSet(SchemaVersionEnum.Full).GetUrl(ApiConst.CommonVersion.Params.Sockets, ["m1", "u1"]));
    }

    [Fact]
    public void StoredLanguageNumbersGiveSocketNamesTheServerKnows()
    {
        Assert.Equal("japanese", 0.GetSocketLang());
        Assert.Equal("english", 1.GetSocketLang());
        Assert.Null(99.GetSocketLang());
        // Every LangEnumes value must yield a name for which LanguageCodeMapper returns something
        // other than -1, and no two values may share a name.
        Assert.All(Enum.GetValues<LangEnumes>(), language => Assert.NotEqual(-1, LanguageCodeMapper.GetLanguageCode(language.GetSocketLang())));
        Assert.Equal(Enum.GetValues<LangEnumes>().Length, Enum.GetValues<LangEnumes>().Select(language => language.GetSocketLang()).Distinct().Count());
    }

    [Fact]
    public void PagerShowsFivePagesAroundTheCurrentOneAndHidesMissingPages()
    {
        var paging = new Paging(0, 10) { TotalPage = 12 };
        paging.CallPage(6);
        var numbers = paging.GetPageNumbers();
        // Offset 50 equals (6 − 1) × 10, using the 10 given to the constructor. Row 0 holds the
        // five page numbers centred on page 6, and row 1 puts 0 in the current page's slot.
        Assert.Equal(50, paging.Offset);
        Assert.Equal([4, 5, 6, 7, 8], Enumerable.Range(0, 5).Select(slot => numbers[0, slot]));
        Assert.Equal([1, 1, 0, 1, 1], Enumerable.Range(0, 5).Select(slot => numbers[1, slot]));

        paging.TotalPage = 2;
        // Page 9 is past the two pages that exist, so the current page is held at 2, and row 2
        // flags slots 2 to 4, which have no page.
        paging.CallPage(9);
        numbers = paging.GetPageNumbers();
        Assert.Equal(2, paging.CurrentPage);
        Assert.Equal([0, 0, 1, 1, 1], Enumerable.Range(0, 5).Select(slot => numbers[2, slot]));
    }

    [Fact]
    public void UsageLimitsMustBePositiveAndWithinADayOrAMonth()
    {
        Assert.False(CheckUsageTime.CheckUsageSec(3600, 7200, 72000));
        // True marks a rejected set: 90000 in first place, 2,678,401 in third (one past the
        // 2,678,400 seconds of 31 days), or a zero in the millisecond check.
        Assert.True(CheckUsageTime.CheckUsageSec(90000, 7200, 72000));
        Assert.True(CheckUsageTime.CheckUsageSec(3600, 7200, 2678401));
        Assert.True(CheckUsageTime.CheckUsageMilliSec(3600000, 0, 1));
    }

    [Fact]
    public void LoginAnswerMustBelongToTheRequestedAccount()
    {
        var response = new LoginModel { email = "A@Example.com ", code = "U1" };
        // The email is matched after trimming and ignoring case. A code, when one is given, must
        // equal the response's code.
        Assert.True(LoginIdentityPolicy.MatchesResponse("a@example.com", response, "U1"));
        Assert.False(LoginIdentityPolicy.MatchesResponse("a@example.com", response, "U2"));
        Assert.False(LoginIdentityPolicy.MatchesResponse("b@example.com", response));
        // Two groups share the name Tokyo, so no single group id is chosen.
        Assert.Null(LoginIdentityPolicy.ResolveGroupId("Tokyo", [new("A", "Tokyo"), new("B", "Tokyo")]));
    }
}
