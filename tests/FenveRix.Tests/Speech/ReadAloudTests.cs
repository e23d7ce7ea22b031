using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ZalreLia.Enumes;
using ZalreLia.Models;
using ZalreLia.Network;
using ZalreLia.Services.Speech;
using Xunit;
using AppContext = ZalreLia.AppContext;

namespace FenveRix.Tests.Speech;

public class ReadAloudTests
{
    [Fact]
    public async Task ReadAloudSpeaksEachWordThenCompletes()
    {
        // The web API's speech token for the signed-in user, answered here for this test alone.
        await using var tokens = WebApplication.CreateSlimBuilder().Build();
        tokens.Urls.Add("http://127.0.0.1:0");
        tokens.MapGet("/api/v1/app_settings/caption/azure_speech_token/", () => Results.Json(new { speech_token = "speech", region = "japaneast", expires_in = 600 }));
        await tokens.StartAsync();
        ServiceOrigin.Origin = tokens.Urls.Single();
        AppContext.SetUserInfo(new UserInfo { UserCode = "u1", Token = "session", Version = SchemaVersionEnum.Full });
        try
        {
            using var service = new AzureTextToSpeechService(new ApiContext(SchemaVersionEnum.Full));
            var words = new List<(int Start, int Length)>();

            await service.SpeakTextAsync("Read it, 会議", LangEnumes.en, CancellationToken.None, (start, length, _) => words.Add((start, length)));

            Assert.Equal([(0, 4), (5, 2), (9, 1), (10, 1)], words);
        }
        finally
        {
            AppContext.ClearUserInfo();
            ServiceOrigin.Origin = null;
        }
    }
}
