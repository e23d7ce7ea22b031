/*
 * Estimates how far the microphone lags behind rendered system audio. It keeps ring buffers of
 * both streams and, every UpdateIntervalFrames frames, searches candidate delays for the highest
 * normalized cross-correlation between a recent microphone window and earlier render audio.
 * Analyze must receive the two streams' frames in step, since one shared write position indexes
 * both histories. Every analysis, silent or not, increments EstimateVersion, so callers can tell a
 * fresh result from a stale one. When energy or correlation is too low, HasEstimate becomes false
 * while EstimatedDelayMilliseconds keeps its last value.
 */
using System;

namespace ZalreLia.Audio.Processing;

internal sealed class AcousticEchoDelayEstimator
{
    private const int BytesPerSample = sizeof(short);
    private const int MaximumDelayMilliseconds = 300;
    private const int AnalysisWindowMilliseconds = 200;
    private const int SearchStepSamples = 16;
    private const int CorrelationSampleStep = 4;
    private const int UpdateIntervalFrames = 50;
    private const float MinimumEnergy = 0.0001f;

    private readonly int sampleRate;
    private readonly int frameSamples;
    private readonly int maximumDelaySamples;
    private readonly int analysisWindowSamples;
    private readonly float[] microphoneHistory;
    private readonly float[] renderHistory;
    private readonly int searchMaximumDelaySamples;
    private readonly float[] microphoneAnalysis;
    private readonly float[] renderAnalysis;
    private long samplesWritten;
    private int processedFrames;

    public AcousticEchoDelayEstimator(int sampleRate, int frameSamples)
    {
        this.sampleRate = sampleRate;
        this.frameSamples = frameSamples;
        maximumDelaySamples = sampleRate * MaximumDelayMilliseconds / 1000;
        analysisWindowSamples = sampleRate * AnalysisWindowMilliseconds / 1000;
        // Sized so the oldest sample the search reads, a full window plus the maximum delay back,
        // is still retained. At 16 kHz with 160-sample frames: 4,800 + 3,200 + 160 + 1 = 8,161
        // samples.
        var historyLength = maximumDelaySamples + analysisWindowSamples + frameSamples + 1;
        microphoneHistory = new float[historyLength];
        renderHistory = new float[historyLength];
        // Rounded down to a multiple of SearchStepSamples, so every candidate's render offset
        // divides evenly by CorrelationSampleStep.
        searchMaximumDelaySamples = maximumDelaySamples / SearchStepSamples * SearchStepSamples;
        // Both analysis arrays keep every CorrelationSampleStep-th sample; at 16 kHz the mic
        // window holds 800 samples and the render span 800 + 1,200 = 2,000.
        var analysisLength = (analysisWindowSamples + CorrelationSampleStep - 1) / CorrelationSampleStep;
        microphoneAnalysis = new float[analysisLength];
        renderAnalysis = new float[analysisLength + searchMaximumDelaySamples / CorrelationSampleStep];
    }

    public bool HasEstimate { get; private set; }
    public int EstimatedDelayMilliseconds { get; private set; }
    public float Correlation { get; private set; }
    public int EstimateVersion { get; private set; }

    public void Reset()
    {
        Array.Clear(microphoneHistory, 0, microphoneHistory.Length);
        Array.Clear(renderHistory, 0, renderHistory.Length);
        samplesWritten = 0;
        processedFrames = 0;
        HasEstimate = false;
        EstimatedDelayMilliseconds = 0;
        Correlation = 0f;
        EstimateVersion = 0;
    }

    public void Analyze(byte[] microphone, byte[] render)
    {
        // Null or short buffers are ignored entirely and don't count as a frame.
        if (microphone == null || render == null || microphone.Length < frameSamples * BytesPerSample || render.Length < frameSamples * BytesPerSample) return;

        for (var frameSample = 0; frameSample < frameSamples; frameSample++)
        {
            var historyIndex = (int)(samplesWritten % microphoneHistory.Length);
            // Scaled to [-1, 1), so that MinimumEnergy is compared against normalized energy.
            microphoneHistory[historyIndex] = ReadSample(microphone, frameSample) / 32768f;
            renderHistory[historyIndex] = ReadSample(render, frameSample) / 32768f;
            samplesWritten++;
        }

        processedFrames++;
        // No search runs until the history spans the full window plus the maximum delay.
        if (processedFrames % UpdateIntervalFrames != 0 || samplesWritten < maximumDelaySamples + analysisWindowSamples) return;

        var best = 0f;
        var bestDelay = 0;
        var windowStart = samplesWritten - analysisWindowSamples;
        double microphoneEnergy = 0;
        for (var analysisIndex = 0; analysisIndex < microphoneAnalysis.Length; analysisIndex++)
        {
            var sample = GetHistorySample(microphoneHistory, windowStart + analysisIndex * CorrelationSampleStep);
            microphoneAnalysis[analysisIndex] = sample;
            microphoneEnergy += sample * sample;
        }

        if (microphoneEnergy < MinimumEnergy)
        {
            Correlation = 0f;
            HasEstimate = false;
            EstimateVersion++;
            return;
        }

        double renderEnergy = 0;
        for (var analysisIndex = 0; analysisIndex < renderAnalysis.Length; analysisIndex++)
        {
            // The render span starts searchMaximumDelaySamples before the mic window and runs to
            // the window's end, covering every candidate delay.
            var streamIndex = windowStart - searchMaximumDelaySamples + analysisIndex * CorrelationSampleStep;
            var sample = GetHistorySample(renderHistory, streamIndex);
            renderAnalysis[analysisIndex] = sample;
            renderEnergy += sample * sample;
        }

        if (renderEnergy < MinimumEnergy)
        {
            Correlation = 0f;
            HasEstimate = false;
            EstimateVersion++;
            return;
        }

        // With a step of 16 samples, a 16 kHz stream is searched in 1 ms steps.
        for (var candidateDelay = 0; candidateDelay <= maximumDelaySamples; candidateDelay += SearchStepSamples)
        {
            var correlation = CalculateCorrelation(candidateDelay, microphoneEnergy);
            if (correlation <= best) continue;
            best = correlation;
            bestDelay = candidateDelay;
        }

        Correlation = best;
        HasEstimate = best > 0f;
        // Example: a best delay of 1,600 samples at 16 kHz gives 100 ms.
        if (HasEstimate) EstimatedDelayMilliseconds = bestDelay * 1000 / sampleRate;
        EstimateVersion++;
    }

    private float CalculateCorrelation(int delaySamples, double microphoneEnergy)
    {
        double sum = 0;
        double renderEnergy = 0;
        // Delay 0 lines the render samples up with the mic window (offset 1,200 at 16 kHz); the
        // maximum delay uses the earliest render samples (offset 0).
        var renderOffset = (searchMaximumDelaySamples - delaySamples) / CorrelationSampleStep;
        for (var analysisIndex = 0; analysisIndex < microphoneAnalysis.Length; analysisIndex++)
        {
            var mic = microphoneAnalysis[analysisIndex];
            var render = renderAnalysis[renderOffset + analysisIndex];
            sum += mic * render;
            renderEnergy += render * render;
        }

        if (renderEnergy < MinimumEnergy) return 0f;

        // Absolute normalized correlation between 0 and 1, so an inverted echo scores as high as
        // an in-phase one.
        return (float)(Math.Abs(sum) / Math.Sqrt(microphoneEnergy * renderEnergy));
    }

    private float GetHistorySample(float[] history, long position)
    {
        // Positions older than what the ring retains, or not yet written, read as silence.
        var oldestAudible = samplesWritten - Math.Min(samplesWritten, history.Length);
        if (position < oldestAudible || position >= samplesWritten) return 0f;
        return history[(int)(position % history.Length)];
    }

    private static short ReadSample(byte[] buffer, int sampleIndex)
    {
        var offset = sampleIndex * BytesPerSample;
        // 16-bit little-endian PCM.
        return (short)(buffer[offset] | (buffer[offset + 1] << 8));
    }
}
