using System.Reflection;
using ZalreLia;
using ZalreLia.Contanst;
using ZalreLia.Infrastructure.Logging;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Network.Proxy;
using ZalreLia.Services.Settings;
using Xunit;
using AppContext = ZalreLia.AppContext;

namespace FenveRix.Tests.Settings;

public class RecognitionSettingsApplierTests
{
    private static RecognitionSettingsInput Input(int language, int translation, string endpoint) => new()
    {
        MicrophoneId = "mic", SystemOutputId = "out", LanguageIndex = language,
        TranslationLanguageIndex = translation, SelectedEndpointId = endpoint, IsAutoLanguageDetect = true
    };

    [Fact]
    public void LanguageTranslationAndModelChangesAreWrittenAndReported()
    {
        var settings = new SettingsRoot();
        settings.RecordingSetting.Id = "mic";
        settings.RecordingSetting.SystemOutId = "out";

        var change = RecognitionSettingsApplier.Apply(settings, Input(2, 4, " 7 "));

        Assert.True(change.ModelChanged);
        Assert.False(change.MicrophoneChanged);
        Assert.Equal(2, settings.RecordingSetting.Lang);
        // The translation index counts "none" as 0, so 4 stores language 3.
        Assert.True(settings.RecordingSetting.IsTranslationEnable);
        Assert.Equal(3, settings.RecordingSetting.TranslationLang);
        Assert.True(settings.RecordingSetting.IsUseMyEngine);
        Assert.Equal("7", settings.RecordingSetting.MyEngineEndpointId);

        change = RecognitionSettingsApplier.Apply(settings, Input(2, 0, "1"));

        Assert.True(change.ModelChanged);
        Assert.False(settings.RecordingSetting.IsTranslationEnable);
        Assert.False(settings.RecordingSetting.IsAutoLangDetect);
        Assert.False(settings.RecordingSetting.IsUseMyEngine);
    }
}

/// <summary>Tests that share AppContext and the redirected storage folders.</summary>
[Collection("AppContext")]
public class SettingsStorageTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("fenverix-settings-").FullName;

    public SettingsStorageTests()
    {
        AppConfig.RoamingFileName = Path.Combine(root, "roaming");
        AppConfig.Notification.StoreFilePath = Path.Combine(root, "notices");
    }

    public void Dispose()
    {
        AppContext.SetUserInfo(null);
        NotificationStore.Reset();
        Directory.Delete(root, true);
    }

    [Fact]
    public void SeparationPresetsApplyPerLanguageWithTheSharedValueElsewhere()
    {
        var value = new SpeechSeparationSettings { CommonMilliseconds = 400, LanguageMilliseconds = { [2] = 650 } };

        // Only the live settings' owner may save; the settings tree itself needs WPF to be written.
        Assert.False(SpeechSeparationSettingsService.Save(new RecordingSetting(), value));
        Assert.Equal(650, value.Resolve(2, autoDetect: false));
        Assert.Equal(400, value.Resolve(5, autoDetect: false));
        Assert.Equal(400, value.Resolve(2, autoDetect: true));
    }

    [Fact]
    public void ManualProxyBecomesTheProcessProxyWithEscapedCredentials()
    {
        var recording = AppContext.Settings.RecordingSetting;
        try
        {
            ProxyManager.UpdateManualProxySettings(recording, true, " proxy.local ", "8080", "u@x", "p:w", false);
            ProxyManager.ApplyManualProxySessionCredentials(true, false, "u@x", "p:w");

            Assert.Equal("http://proxy.local:8080/", ProxyManager.CreateWebProxy().Address!.ToString());
            Assert.Equal("http://u%40x:p%3Aw@proxy.local:8080/", Environment.GetEnvironmentVariable("https_proxy"));
            Assert.Equal(Environment.GetEnvironmentVariable("https_proxy"), Environment.GetEnvironmentVariable("grpc_proxy"));

            // An out-of-range port leaves no proxy to advertise.
            ProxyManager.UpdateManualProxySettings(recording, true, "proxy.local", "70000", "", "", false);
            ProxyManager.ApplyGlobalProxySettings();
            Assert.True(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("http_proxy")));
        }
        finally
        {
            ProxyManager.ClearManualProxyValues(recording);
            recording.IsProxyEnable = false;
            ProxyManager.ApplyManualProxySessionCredentials(false, false, "", "");
        }
    }

    [Fact]
    public void NoticeReadFlagsSurviveARefreshAndDriveTheUnreadCount()
    {
        var user = new UserInfo { GroupCode = "G1", UserCode = "U1" };
        AppContext.SetUserInfo(user);
        List<NotificationModel> Download(string _, string group) =>
            [new() { FileName = "a.pdf", GroupId = group }, new() { FileName = "b.pdf", GroupId = group }];

        Assert.True(NotificationStore.GetOrRefreshAsync(user, true, Download).Result);
        Assert.Equal(2, NotificationStore.SelectTotalNewFiles());
        Assert.True(NotificationStore.MarkReadAsync(user, "a.pdf").Result);
        Assert.False(NotificationStore.MarkReadAsync(user, "a.pdf").Result);
        Assert.Equal(1, NotificationStore.SelectTotalNewFiles());

        NotificationStore.Reset();
        Assert.Equal(0, NotificationStore.SelectTotalNewFiles());
        Assert.True(NotificationStore.GetOrRefreshAsync(user, false, Download).Result);
        Assert.Equal([true, false], NotificationStore.GetSnapshot(user)!.Select(n => n.IsReaded));
    }

    [Fact]
    public void CsvDictionariesBecomeXmlCarryingTheOldEnabledFlag()
    {
        AppContext.SetUserInfo(new UserInfo { GroupCode = "G" });
        AppConfig.DictionaryPath.DicPath = Path.Combine(root, "dic");
        string csv = Path.Combine(root, "words.csv");
        File.WriteAllText(csv, "# comment\n東京,とうきょう\n\"a,b\",x,えーびー\nsolo\n");
        DictionaryStore.oldDictionarieInfoList = [new OldDictionaryInfo { fileName = "words.xml", isEnabled = false }];
        DictionaryStore.DicModels =
        [
            new DicModel { FileName = "words.csv", FileNameWithoutEx = "words", FilePath = csv },
            new DicModel { FileName = "Common_Dictionary.xml", FileNameWithoutEx = "Common_Dictionary" },
            new DicModel { FileName = "b.xml", FileNameWithoutEx = "b" }
        ];

        DictionaryStore.ConvertToXml();

        Dictionary saved = null!;
        XmlManager.Load($"{AppConfig.DictionaryPath.DicPath}\\G\\words.xml", ref saved);
        Assert.False(saved.dictionaryGroup.enable);
        Assert.Equal(["東京:とうきょう", "a,b:えーびー", "solo:solo"], saved.dictionaryGroup.dictionary.Select(i => i.word + ":" + i.reading));
        Assert.False(File.Exists(csv));
        Assert.Equal([("b.xml", 1), ("words.xml", 2)], DictionaryStore.DicModels.Select(m => (m.FileName, m.Index)));
    }

    [Fact]
    public void ConnectionTestReportJudgesAFailedAndAPassedLeg()
    {
        ConnectionTestLogStore.Reset();
        ConnectionTestLogStore.Add(new ConnectionTestLogEntry { Timestamp = DateTime.Now, ServiceName = "WEB API", Success = false, Detail = "The operation timed out." });
        ConnectionTestLogStore.Add(new ConnectionTestLogEntry { Timestamp = DateTime.Now, ServiceName = "WebSocket", Success = true });

        var report = ConnectionTestLogStore.BuildExportText();

        Assert.Contains("総合判定: NG（OK 1 / NG 1 / 未実施 0 / 中断 0 / 未完了 1）", report);
        Assert.Null(ConnectionTestLogStore.CaptureSuccessfulRun());
    }
}

public class ReceptionAndDictionaryStoreTests
{
    [Fact]
    public void ReceptionConfigAppliesOnlyForTheForcedGroupAndRejectsBadValues()
    {
        const string json = """{ "schemaVersion": 1, "subtitleBoard": { "speakerName": { "visible": false }, "originalText": { "fontSize": 40 } } }""";
        Assert.Null(ReceptionConfigStore.CreateApplyAction("OTHER", json));
        Assert.Throws<InvalidOperationException>(() => ReceptionConfigStore.CreateApplyAction("BDP_76494", """{ "schemaVersion": 2 }"""));

        var settings = new SettingsRoot();
        ReceptionConfigStore.CreateApplyAction("BDP_76494", json)!(settings);

        Assert.False(settings.StreammingPanelProperties.AllowUserName);
        Assert.Equal(40, settings.StreammingPanelProperties.FontSize);
    }

    [Fact]
    public void StagedDictionariesReplaceTheLiveOnesOrRollBackWhole()
    {
        var root = Directory.CreateTempSubdirectory("fenverix-dic-").FullName;
        try
        {
            string group = Path.Combine(root, "G"), dic = Path.Combine(root, "dic");
            string stageGroup = Path.Combine(root, "stage", "G"), stageDic = Path.Combine(root, "stage", "dic");
            void Prepare()
            {
                Directory.CreateDirectory(group); File.WriteAllText(Path.Combine(group, "old.xml"), "old");
                Directory.CreateDirectory(dic); File.WriteAllText(Path.Combine(dic, "a.dic"), "old");
                Directory.CreateDirectory(stageGroup); File.WriteAllText(Path.Combine(stageGroup, "new.xml"), "new");
                Directory.CreateDirectory(stageDic); File.WriteAllText(Path.Combine(stageDic, "a.dic"), "new");
            }
            var commit = typeof(DictionaryStore).GetMethod("CommitStagedDictionaryFiles", BindingFlags.NonPublic | BindingFlags.Static)!;
            void Commit() => commit.Invoke(null, [root, group, dic, stageGroup, stageDic]);

            // A folder standing where a staged file must go makes the commit fail part way.
            Prepare();
            File.WriteAllText(Path.Combine(stageDic, "b.dic"), "new");
            Directory.CreateDirectory(Path.Combine(dic, "b.dic"));
            Assert.ThrowsAny<Exception>(Commit);
            Assert.True(File.Exists(Path.Combine(group, "old.xml")));
            Assert.False(File.Exists(Path.Combine(group, "new.xml")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(dic, "a.dic")));

            Directory.Delete(Path.Combine(root, "stage"), true);
            Directory.Delete(Path.Combine(dic, "b.dic"));
            Prepare();
            Commit();
            Assert.Equal(["new.xml"], Directory.GetFiles(group).Select(Path.GetFileName));
            Assert.Equal("new", File.ReadAllText(Path.Combine(dic, "a.dic")));
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
