/*
 * Tests the mixer path from capture planning to recognition, using short little-endian 16-bit mono
 * buffers made by Pcm and compared through Energy. The loop planner, the weighted mixer and the
 * frame processor are checked with fixed numbers, while the echo delay estimator and crosstalk
 * modes get seeded noise, so every run is the same. Other tests cover configuration validation and
 * capture plans, the reconfiguration runner's guard, a capture failure during start, the upload
 * queue rule and microphone alignment on full-scale samples.
 */
using System.Reflection;
using ZalreLia.Audio.Mixer;
using ZalreLia.Audio.Processing;
using ZalreLia.Infrastructure.Storage;
using ZalreLia.Models;
using ZalreLia.Speech.RenlaNorRecognition;
using Xunit;
using AppContext = ZalreLia.AppContext;

namespace FenveRix.Tests.Audio;

public class MixerPathTests
{
    /// <summary>
    /// Maps value(i) into -1..1 by scaling by 32767, rounding and clamping, then writes each sample
    /// low byte first; 0.5 becomes 16384 (16383.5 rounds to even) and 0.75 becomes 24575.
    /// </summary>
    private static byte[] Pcm(int samples, Func<int, double> value)
    {
        var pcm = new byte[samples * 2];
        for (int i = 0; i < samples; i++)
        {
            short sample = (short)Math.Clamp(Math.Round(value(i) * 32767), short.MinValue, short.MaxValue);
            pcm[2 * i] = (byte)sample;
            pcm[2 * i + 1] = (byte)(sample >> 8);
        }
        return pcm;
    }

    /// <summary>
    /// Sum of squared samples, so the square root of the ratio of two sums gives an amplitude gain.
    /// </summary>
    private static double Energy(byte[] pcm)
    {
        double sum = 0;
        for (int i = 0; i + 1 < pcm.Length; i += 2) { double v = (short)(pcm[i] | pcm[i + 1] << 8); sum += v * v; }
        return sum;
    }

    [Fact]
    public void MicAndSystemFramesMixIntoThe100MsChunksTheStreamSends()
    {
        Assert.Equal(100, MixerLoopPlanner.GetTickMilliseconds(20, 5));
        // 3200 bytes over 640-byte frames gives 5 frames, and the shorter 1600-byte system side
        // does not lower that count.
        Assert.Equal(5, MixerLoopPlanner.GetAvailableFrameCount(true, 3200, true, 1600, 640));
        // A request for 2 frames is raised to 5, and 40 is cut to 25.
        Assert.Equal(5, MixerLoopPlanner.GetFramesToProcess(2, true, 5, 25));
        Assert.Equal(25, MixerLoopPlanner.GetFramesToProcess(40, true, 5, 25));

        var mixed = new byte[640];
        var result = Pcm16MonoMixer.MixIntoWeighted(Pcm(320, _ => 0.5), Pcm(320, _ => 0.75), mixed, 640, 2, 0.7, 0.3);
        // 16384×0.7 + 24575×0.3 = 18841.3, which rounds to 18841, and no sample clips.
        Assert.Equal((short)Math.Round(16384 * 0.7 + 24575 * 0.3), BitConverter.ToInt16(mixed, 638));
        Assert.Equal(0, result.ClippedSampleCount);
        // 0.9 + 0.9 is past full scale, so all 320 samples clip.
        Assert.Equal(320, Pcm16MonoMixer.MixIntoWeighted(Pcm(320, _ => 0.9), Pcm(320, _ => 0.9), mixed, 640, 2, 1, 1).ClippedSampleCount);
    }

    [Fact]
    public void SpeechFramesAreSentAndOnlyTheFirstSilentFrameFollowsThem()
    {
        var silence = new byte[3200];
        var voice = Pcm(1600, i => 0.3 * Math.Sin(i * 0.2));
        var states = new List<int>();
        var sent = new List<byte[]>();
        // The calls feed voiced audio, then silence after it, then silence again; two state
        // reports and two sends show that the first silent frame is still sent and the second one
        // is not.
        MixedAudioFrameProcessor.Process(voice, true, 0, 0, 1, silence, states.Add, sent.Add, _ => { }, false, _ => { });
        MixedAudioFrameProcessor.Process(silence, false, 1, 0, 1, silence, states.Add, sent.Add, _ => { }, false, _ => { });
        MixedAudioFrameProcessor.Process(silence, false, 0, 0, 1, silence, states.Add, sent.Add, _ => { }, false, _ => { });
        Assert.Equal(new[] { 1, 0 }, states);
        Assert.Equal(2, sent.Count);
    }

    [Fact]
    public void EchoDelayEstimatorFindsTheDelayOfTheRenderedAudio()
    {
        var random = new Random(3);
        var render = Pcm(16000, _ => random.NextDouble() - 0.5);
        var estimator = new AcousticEchoDelayEstimator(16000, 160);
        // Each of the 100 frames holds 160 samples; the microphone hears the render audio 1280
        // samples late at half level, and 1280 / 16000 = 80 ms.
        for (int frame = 0; frame < 100; frame++)
        {
            var microphone = Pcm(160, i => frame * 160 + i >= 1280
                ? 0.5 * BitConverter.ToInt16(render, (frame * 160 + i - 1280) * 2) / 32768.0 : 0);
            estimator.Analyze(microphone, render[(frame * 320)..((frame + 1) * 320)]);
        }
        Assert.True(estimator.HasEstimate);
        Assert.Equal(80, estimator.EstimatedDelayMilliseconds);
    }

    [Theory]
    [InlineData(MixerCrosstalkMode.SpectralReduction, 0.7)]
    [InlineData(MixerCrosstalkMode.StrongestMicrophone, 0.05)]
    public void CrosstalkModesSuppressTheWeakerCopyOfOneVoice(MixerCrosstalkMode mode, double maximumKept)
    {
        var configuration = new MixerConfiguration
        {
            CrosstalkMode = mode,
            Inputs =
            {
                new MixerInput { Kind = MixerInputKind.Microphone, EndpointId = "array", ChannelIndex = 0 },
                new MixerInput { Kind = MixerInputKind.Microphone, EndpointId = "array", ChannelIndex = 1 }
            }
        };
        var runtime = new MixerAudioRuntime(configuration, () => null!);
        var random = new Random(7);
        double loudIn = 0, loudOut = 0, weakIn = 0, weakOut = 0;
        for (int packet = 0; packet < 300; packet++)
        {
            var voice = new double[160];
            // Noise at 0.3 under a slowly changing envelope; the weak channel carries the same
            // signal at a tenth of the amplitude.
            for (int i = 0; i < 160; i++) voice[i] = (random.NextDouble() * 2 - 1) * 0.3 * (0.5 + 0.5 * Math.Sin((packet * 160 + i) / 1600.0));
            byte[] loud = Pcm(160, i => voice[i]), weak = Pcm(160, i => voice[i] * 0.1);
            // Only packets after the 100th go into the sums, which leaves the start of the run
            // out.
            bool measured = packet > 100;
            runtime.Feed(0, loud, output => loudOut += measured ? Energy(output) : 0, packet * 100_000L);
            runtime.Feed(1, weak, output => weakOut += measured ? Energy(output) : 0, packet * 100_000L);
            if (measured) { loudIn += Energy(loud); weakIn += Energy(weak); }
        }
        // The loud copy must keep over 90% of its amplitude, while the weak copy must fall below
        // the bound set for each mode.
        Assert.True(Math.Sqrt(loudOut / loudIn) > 0.9);
        Assert.True(Math.Sqrt(weakOut / weakIn) < maximumKept);
    }

    // The per-input wiring sits in PanelStream (a WPF window); this is the recogniser rule it feeds.
    [Fact]
    public async Task AnInputsClipGoesToTheUploadQueueOnceItHasAMeetingAndPermission()
    {
        AppContext.SetUserInfo(new UserInfo { UserCode = "U1" });
        SeltaVia.YYAppSettingData.sendVoiceData = true;
        // QueueAudioUpload is not public, so the test reaches it through reflection.
        var upload = typeof(SpeechToTextRENLANOR).GetMethod("QueueAudioUpload", BindingFlags.NonPublic | BindingFlags.Instance)!;
        int testThread = Environment.CurrentManagedThreadId;
        var taken = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var speech = new SpeechToTextRENLANOR(new RecordingSetting(), false, false) { UploadedAudioHandler = (_, _) => { } };
        speech.MeetingIdProvider = () => "M1";
        // The upload worker's own check is refused, so the clip is seen queued and nothing is sent.
        speech.AudioUploadAllowedHandler = () => Environment.CurrentManagedThreadId == testThread || !taken.TrySetResult();
        upload.Invoke(speech, [new byte[640], "r1"]);
        // If the worker never runs its check within 10 s, WaitAsync throws and the test fails.
        await taken.Task.WaitAsync(TimeSpan.FromSeconds(10));
        AppContext.ClearUserInfo();
    }

    // The restart guard sits in PanelStream (MixerRestart.IsCurrent, which reads the mic button);
    // the runner re-checks it after the stop, so a guard on what the stop clears never restarts.
    [Fact]
    public async Task ReconfigurationStartsAgainOnlyWhileItsGuardOutlivesTheStop()
    {
        var calls = new List<string>();
        object? coordinator = new();
        // Stop clears coordinator and Start creates a new one, so a guard that reads coordinator
        // is false right after the stop.
        Task Stop() { calls.Add("stop"); coordinator = null; return Task.CompletedTask; }
        Task Start() { calls.Add("start"); coordinator = new(); return Task.CompletedTask; }
        await new MixerReconfigurationRunner(() => true, () => true, Stop, Start, null!, _ => { }).Request();
        Assert.Equal(new[] { "stop", "start" }, calls);

        calls.Clear();
        // The guard reads false after Stop, so the runner stops and never starts again.
        await new MixerReconfigurationRunner(() => coordinator is not null, () => true, Stop, Start, null!, _ => { }).Request();
        Assert.Equal(new[] { "stop" }, calls);
    }

    [Fact]
    public void MixerSetupNeedsAnAecReferenceAndDistinctChannels()
    {
        // An input with AEC but no render endpoint set fails validation.
        var configuration = new MixerConfiguration { Inputs = { new MixerInput { EndpointId = "mic", AecEnabled = true } } };
        Assert.Throws<ArgumentException>(configuration.Validate);
        configuration.RenderEndpointId = "speaker";
        configuration.Inputs.Add(new MixerInput { Kind = MixerInputKind.RenderLoopback, EndpointId = "speaker", ChannelIndex = -1 });
        configuration.Validate();
        // The plan lists the microphone as capture with slot 0 and the speaker as the loopback
        // reference with slot 1.
        Assert.Equal(new[] { ("mic", false, false, "0"), ("speaker", true, true, "1") },
            MixerCapturePlan.Create(configuration).Select(e => (e.Id, e.Loopback, e.IsReference, string.Join(",", e.Slots))));

        // A second loopback input on the same speaker is rejected.
        configuration.Inputs.Add(new MixerInput { Kind = MixerInputKind.RenderLoopback, EndpointId = "speaker", ChannelIndex = 0 });
        Assert.Throws<ArgumentException>(configuration.Validate);
        // In this configuration, ReferenceDelay takes effect as StrongestMicrophone.
        configuration.CrosstalkMode = MixerCrosstalkMode.ReferenceDelay;
        Assert.Equal(MixerCrosstalkMode.StrongestMicrophone, configuration.EffectiveCrosstalkMode);
    }

    private sealed class WaitingSession : IMixerRecognitionSession
    {
        /// <summary>
        /// Start only ends on cancellation, so any failure must come from the capture source.
        /// </summary>
        public Task StartAsync(CancellationToken token) => Task.Delay(Timeout.Infinite, token);
        public void Feed(byte[] pcm16) { }
        public void Dispose() { }
    }

    private sealed class FailingCapture(Action<Exception> fail, Exception error) : IMixerCaptureSource
    {
        /// <summary>
        /// Reports the error through the callback and returns a completed task instead of throwing.
        /// </summary>
        public Task StartAsync(CancellationToken token) { fail(error); return Task.CompletedTask; }
        public void Dispose() { }
    }

    [Fact]
    public async Task ACaptureFailureWhileTheMixerStartsIsWhatTheStartThrows()
    {
        var configuration = new MixerConfiguration { Inputs = { new MixerInput { EndpointId = "mic" } } };
        var error = new InvalidOperationException("device lost");
        var thrown = await Assert.ThrowsAnyAsync<Exception>(() => new MixerSessionCoordinator().StartAsync(configuration,
            (_, _, _) => new WaitingSession(), (_, _, fail) => new FailingCapture(fail, error), _ => { }, CancellationToken.None));
        // StartAsync throws the very exception that the capture reported.
        Assert.Same(error, thrown);
    }

    [Fact]
    public void AlignmentTakesAFullScaleNegativeSample()
    {
        // Half a second of clipped audio whose samples sit at -32768.
        var alignment = new MixerMicrophoneAlignment(2, new bool[2], false);
        // Every sample here is -32768, the one 16-bit value whose negation does not fit in a
        // short, and alignment must still become Ready.
        alignment.Observe(0, 0, [.. Enumerable.Range(0, 16000).Select(i => i % 2 == 0 ? (byte)0x00 : (byte)0x80)]);
        Assert.True(alignment.Ready);
    }
}
