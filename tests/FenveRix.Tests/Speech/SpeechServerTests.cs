extern alias standin;

using System.Reflection;
using FenveRix.Tests.Servers;
using ZalreLia.Enumes;
using ZalreLia.Models;
using ZalreLia.Services.Authentication;
using ZalreLia.Services.Networking;
using ZalreLia.Speech.RenlaNorRecognition;
using Xunit;
using AppContext = ZalreLia.AppContext;

namespace FenveRix.Tests.Speech;

public class SpeechServerTests
{
    /// <summary>Signs a user in and puts the token in the program's token cache, as get/yyapis/token would.</summary>
    private static UserInfo SignIn(string token)
    {
        var user = new UserInfo { UserCode = "u1", GroupCode = "g1" };
        AppContext.SetUserInfo(user);
        var generation = AuthenticationTokenCoordinator.Execute(_ => AuthenticationTokenCoordinator.CurrentGeneration);
        void Set(string name, object? value) => typeof(YyApisTokenProvider)
            .GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);
        Set("cachedAccessToken", token);
        Set("cachedExpirationUtc", DateTimeOffset.UtcNow.AddHours(1));
        Set("cachedUser", user);
        Set("cachedVersion", user.Version);
        Set("cachedAuthenticationTokenGeneration", generation);
        return user;
    }

    private static void Issue(StandInServer server, string token, DateTimeOffset expiry)
    {
        var state = server.Service<standin::ServiceStandIn.StandInState>();
        lock (state.Gate) state.SpeechTokens[token] = expiry;
    }

    [Fact]
    public void RecognitionStreamGetsInterimAndFinalResultsBackFromTheSpeechServer()
    {
        using var server = new StandInServer();
        Issue(server, "speech-token", DateTimeOffset.UtcNow.AddHours(1));
        SignIn("speech-token");
        try
        {
            using var speech = new SpeechToTextRENLANOR(new RecordingSetting { Lang = (int)LangEnumes.en }, false, false) { isMicOff = false };
            var interim = new List<string>();
            var final = new TaskCompletionSource<(string Text, long Seconds)>();
            speech.StreamingTextHandler = (text, status, _, _, _) => { if (status == 2) lock (interim) interim.Add(text); };
            speech.FinalTextAcceptedHandler = (text, seconds, _, _, _, _, _) => final.TrySetResult((text!, seconds));

            Assert.True(speech.createConnectGrpc(true, false));
            var pcm = RecognitionTestSample.Load().Pcm;
            // Faster than real time, but slow enough for the recogniser's 200 ms interim throttle.
            for (var offset = 0; offset < pcm.Length; offset += 3200, Thread.Sleep(25))
                speech.SendAudioData(pcm[offset..Math.Min(pcm.Length, offset + 3200)]);

            Assert.True(final.Task.Wait(TimeSpan.FromSeconds(10)));
            Assert.Matches(@"^\d+\.\d seconds of speech at -\d+ dBFS$", final.Task.Result.Text);
            // The result's offset and duration found the 3.9 s of speech in the audio the program sent.
            Assert.Equal(4, final.Task.Result.Seconds);
            lock (interim) Assert.NotEmpty(interim);
        }
        finally
        {
            AppContext.ClearUserInfo();
        }
    }

    [Fact]
    public void AnUnknownOrExpiredTokenIsRefused()
    {
        using var server = new StandInServer();
        Issue(server, "old-token", DateTimeOffset.UtcNow.AddMinutes(-1));
        try
        {
            foreach (var token in new[] { "unknown-token", "old-token" })
            {
                var user = SignIn(token);
                var report = new RecognitionResponseTestService().RunAsync(RecognitionTestSample.Load(),
                    cancel => RecognitionResponseTestConnection.OpenAsync(user, cancel), null, CancellationToken.None).Result;
                Assert.Equal(RecognitionTestFailure.Authentication, Assert.Single(report.Rounds).Failure);
            }
        }
        finally
        {
            AppContext.ClearUserInfo();
        }
    }
}
