using FenveRix.Tests.Servers;
using ZalreLia.Enumes;
using ZalreLia.Models;
using ZalreLia.Services.Speech;
using Xunit;
using AppContext = ZalreLia.AppContext;

namespace FenveRix.Tests.Speech;

public class ReadAloudTests
{
    [Fact]
    public async Task ReadAloudSpeaksEachWordThenCompletes()
    {
        using var server = new StandInServer();
        StandInServer.SignIn();
        try
        {
            using var service = new AzureTextToSpeechService(new ApiContext(SchemaVersionEnum.Full));
            var words = new List<(int Start, int Length)>();

            await service.SpeakTextAsync("Read it, 会議", LangEnumes.en, CancellationToken.None, (start, length, _) => words.Add((start, length)));

            // In "Read it, 会議", "Read" starts at 0 with length 4 and "it" at 5 with length 2. Each
            // of the two CJK characters, at 9 and 10, is its own word of length 1, and the comma
            // and spaces yield no word.
            Assert.Equal([(0, 4), (5, 2), (9, 1), (10, 1)], words);
        }
        finally
        {
            AppContext.ClearUserInfo();
        }
    }
}
