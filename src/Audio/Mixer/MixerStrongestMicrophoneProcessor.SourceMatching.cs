/*
 * The source-matching helpers of MixerStrongestMicrophoneProcessor. ContiguousWaveCorrelation is
 * the fast form of the block correlation for spans stored contiguously in both rings.
 * PredictSameSource is the last test of CompareSources: it asks the pair's source predictor
 * whether the quieter input's recent 384 ms is a filtered copy of the louder one's, which catches
 * crosstalk that reverberation hides from plain waveform correlation.
 */
namespace ZalreLia.Audio.Mixer;

internal sealed partial class MixerStrongestMicrophoneProcessor
{
    /// <summary>
    /// Same result as the position-checked loop in WaveCorrelation, reading left[leftBase + 4i]
    /// and right[rightBase + offsets[i]] directly and taking each left block's sum and variance
    /// from leftBlocks, which must be prepared from firstBlock on.
    /// </summary>
    private static double ContiguousWaveCorrelation(short[] left, short[] right, int leftBase, int rightBase,
        int[] offsets, ReadOnlySpan<LeftCorrelationBlock> leftBlocks, int firstBlock)
    {
        double blockCorrelation = 0;
        int usable = 0;
        for (int block = firstBlock; block < SourceBlockCount; block++)
        {
            double rightSum = 0, rightSquare = 0, product = 0;
            for (int i = block * SourceBlockSize; i < (block + 1) * SourceBlockSize; i++)
            {
                double x = left[leftBase + i * 4], y = right[rightBase + offsets[i]];
                rightSum += y;
                rightSquare += y * y;
                product += x * y;
            }
            double leftSum = leftBlocks[block].Sum;
            double leftVariance = leftBlocks[block].Variance;
            double rightVariance = rightSquare - rightSum * rightSum / SourceBlockSize;
            if (leftVariance > 1 && rightVariance > 1)
            {
                blockCorrelation += (product - leftSum * rightSum / SourceBlockSize) /
                    Math.Sqrt(leftVariance * rightVariance);
                usable++;
            }
        }
        return usable == 0 ? 0 : Math.Abs(blockCorrelation / usable);
    }

    /// <summary>
    /// Uses the 384 ms ending 40 ms after the frame, or at the end of the audio both inputs hold.
    /// The louder input of the frame is the source and the quieter the observation. Training a new
    /// fit is allowed only after the waveform search came close; otherwise only a fit learned
    /// earlier can confirm the match.
    /// </summary>
    private bool PredictSameSource(int left, int right, long frame, long availableStart, long availableEnd,
        bool passedWaveform)
    {
        int source = levels[left] >= levels[right] ? left : right;
        int observed = source == left ? right : left;
        long contextStart = Math.Min(frame + Frame + WaitSamples, availableEnd) - MixerSourcePredictor.Context;
        if (contextStart < availableStart ||
            !CopyAligned(source, contextStart, sourceFirst) || !CopyAligned(observed, contextStart, sourceSecond))
            return false;
        var model = sourceModels[source, observed];
        if (model is null)
        {
            if (!passedWaveform) return false;
            model = sourceModels[source, observed] = new MixerSourcePredictor();
        }
        return model.Explain(sourceFirst, sourceSecond, (int)(frame - contextStart), contextStart,
            alignment.Delay(source), alignment.Delay(observed), passedWaveform) >= MixerSourcePredictor.MinimumExplained;
    }

    /// <summary>Copies a channel's samples at common positions; false when any is missing.</summary>
    private bool CopyAligned(int channel, long start, short[] target)
    {
        var timeline = timelines[channel];
        start += alignment.Delay(channel);
        for (int i = 0; i < target.Length; i++)
        {
            long position = start + i;
            int storage = Index(position);
            if (timeline.InputPosition[storage] != position) return false;
            target[i] = timeline.Input[storage];
        }
        return true;
    }
}
