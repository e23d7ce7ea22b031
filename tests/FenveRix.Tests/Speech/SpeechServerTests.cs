extern alias standin;

using FenveRix.Tests.Servers;
using ZalreLia.Contanst;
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
    [Fact]
    public void RecognitionStreamGetsInterimAndFinalResultsBackFromTheSpeechServer()
    {
        using var server = new StandInServer();
        StandInServer.SignIn();
        try
        {
            // The mic must be marked on, or the audio sent below would not count as speech.
            using var speech = new SpeechToTextRENLANOR(new RecordingSetting { Lang = (int)LangEnumes.en }, false, false) { isMicOff = false };
            var interim = new List<string>();
            var final = new TaskCompletionSource<(string Text, long Seconds)>();
            // Only updates with status 2 are kept. The list is locked both here and in the final
            // assertion because the handler and the test can run on different threads.
            speech.StreamingTextHandler = (text, status, _, _, _) => { if (status == 2) lock (interim) interim.Add(text); };
            // TrySetResult keeps any later final from throwing once the first one has set the
            // result.
            speech.FinalTextAcceptedHandler = (text, seconds, _, _, _, _, _) => final.TrySetResult((text!, seconds));

            // The gRPC connection must be up before any audio is sent.
            Assert.True(speech.createConnectGrpc(true, false));
            // The sample is sent in 3200-byte slices, with a 25 ms pause between sends.
            var pcm = RecognitionTestSample.Load().Pcm;
            // Faster than real time, but slow enough for the recogniser's 200 ms interim throttle.
            for (var offset = 0; offset < pcm.Length; offset += 3200, Thread.Sleep(25))
                speech.SendAudioData(pcm[offset..Math.Min(pcm.Length, offset + 3200)]);

            // Gives up after 10 s rather than hanging when no final arrives.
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
    public void AnExpiredTokenIsRefused()
    {
        using var server = new StandInServer();
        try
        {
            // SignIn returns the user, which is needed to open the test connection below.
            var user = StandInServer.SignIn();
            // The program still holds the token; the server has let it expire.
            var token = YyApisTokenProvider.GetAccessToken();
            var state = server.Service<standin::ServiceStandIn.StandInState>();
            // The state is changed under its Gate lock, and the expiry is set one minute in the
            // past so the server refuses the token the program still holds.
            lock (state.Gate) state.SpeechTokens[token] = DateTimeOffset.UtcNow.AddMinutes(-1);

            var report = new RecognitionResponseTestService().RunAsync(RecognitionTestSample.Load(),
                cancel => RecognitionResponseTestConnection.OpenAsync(user, cancel), null, CancellationToken.None).Result;
            // Exactly one round is recorded, and it fails with Authentication rather than being
            // retried.
            Assert.Equal(RecognitionTestFailure.Authentication, Assert.Single(report.Rounds).Failure);
        }
        finally
        {
            AppContext.ClearUserInfo();
        }
    }

    [Fact]
    public void ACancelledConnectThrowsInsteadOfReportingACommunicationError()
    {
        using var server = new StandInServer();
        StandInServer.SignIn();
        try
        {
            using var speech = new SpeechToTextRENLANOR(new RecordingSetting { Lang = (int)LangEnumes.en }, false, false);
            using var cancel = new CancellationTokenSource();
            var notices = new List<string>();
            // The handler invokes the close callback at once, so no caller waits on a notice that
            // nobody dismisses.
            speech.UserNotificationHandler = (message, closed) => { notices.Add(message); closed?.Invoke(); };
            // The start is cancelled while the connect is already under way.
            speech.RecognitionSessionAllowedHandler = () => { cancel.Cancel(); return true; };

            // ThrowsAny also accepts subclasses such as TaskCanceledException.
            Assert.ThrowsAny<OperationCanceledException>(() => speech.createConnectGrpc(true, true, cancel.Token));
            // The cancellation must not surface to the user as a communication error notice.
            Assert.Empty(notices);
        }
        finally
        {
            AppContext.ClearUserInfo();
        }
    }
}
