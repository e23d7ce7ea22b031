/*
 * Keeps the loudest active microphone open, after sensitivity offsets, and attenuates the others
 * by up to 48 dB. BeginHop measures each channel's first FftStep samples, tracks its noise floor,
 * picks or keeps a winner and moves each gain one smoothing step. Apply then ramps a sample's gain
 * linearly from the previous hop's gain to the new one, so BeginHop must run once per hop before
 * Apply.
 */
using System;

namespace ZalreLia.Audio.Mixer
{
    internal sealed class MixerDominanceGate
    {
        private const double SwitchMarginDb = 3;
        private const double ReductionDb = 48;
        private const double SilenceDb = -65;
        private const double MinimumSnrDb = 6;
        private const int HoldHops = 10;
        /// <summary>
        /// -48 dB as an amplitude factor, about 0.004.
        /// </summary>
        private static readonly double FloorGain = Math.Pow(10, -ReductionDb / 20);
        /// <summary>
        /// Per-hop one-pole coefficients: gains rise with an 8 ms time constant and fall with 25
        /// ms.
        /// </summary>
        private static readonly double Open = Coefficient(.008), Close = Coefficient(.025);
        private readonly double[] sensitivity;
        private readonly double[] noiseFloor;
        private readonly double[] level;
        private readonly double[] startGain;
        private readonly double[] endGain;
        private readonly int[] hold;
        private int winner = -1;

        public MixerDominanceGate(double[] sensitivity)
        {
            this.sensitivity = Array.ConvertAll(sensitivity, MixerConfiguration.ClampSensitivity);
            noiseFloor = new double[sensitivity.Length];
            level = new double[sensitivity.Length];
            startGain = new double[sensitivity.Length];
            endGain = new double[sensitivity.Length];
            hold = new int[sensitivity.Length];
            Reset();
        }
        private static double Coefficient(double seconds)
            => 1 - Math.Exp(-MixerConfiguration.FftStep / (MixerConfiguration.SampleRate * seconds));

        public void BeginHop(float[][] input, ReadOnlySpan<int> capturedSamples)
        {
            int considered = 0, candidate = -1;
            for (int channel = 0; channel < input.Length; channel++)
            {
                level[channel] = double.NegativeInfinity;
                if (capturedSamples[channel] == 0) continue;
                considered++;
                double energy = 0;
                for (int i = 0; i < MixerConfiguration.FftStep; i++) energy += input[channel][i] * (double)input[channel][i];
                // Mean power of the captured samples in dB, floored at -160 dB so silence stays
                // finite.
                double current = 10 * Math.Log10(Math.Max(1e-16, energy / capturedSamples[channel]));
                // The floor follows only readings within 12 dB of it: quickly below floor plus 3
                // dB, slowly above. Sustained loud input therefore barely moves it.
                if (current < noiseFloor[channel] + 12) noiseFloor[channel] += (current < noiseFloor[channel] + 3 ? .02 : .0005) * (current - noiseFloor[channel]);
                // Below -65 dB, or under 6 dB above the floor, a channel counts as silent and
                // cannot win.
                if (current < Math.Max(SilenceDb, noiseFloor[channel] + MinimumSnrDb)) continue;
                level[channel] = current - sensitivity[channel];
                if (candidate < 0 || level[channel] > level[candidate]) candidate = channel;
            }
            // With fewer than two captured channels nothing is gated. Otherwise the candidate
            // takes over when there is no winner or the winner fell silent, else only by beating
            // it by 3 dB. Example: against a -22 dB winner, -19 dB switches but -20 dB does not.
            if (considered < 2) { winner = -1; Array.Clear(hold); }
            else if (winner < 0 || double.IsNegativeInfinity(level[winner]) || candidate >= 0 && level[candidate] >= level[winner] + SwitchMarginDb) winner = candidate;

            for (int channel = 0; channel < input.Length; channel++)
            {
                if (capturedSamples[channel] == 0) { startGain[channel] = endGain[channel] = 1; hold[channel] = 0; continue; }
                // The hold keeps a former winner open for 10 hops, bridging brief pauses.
                if (channel == winner) hold[channel] = HoldHops; else if (hold[channel] > 0) hold[channel]--;
                startGain[channel] = endGain[channel];
                double target = considered < 2 || hold[channel] > 0 ? 1 : FloorGain;
                double coefficient = target > endGain[channel] ? Open : Close;
                endGain[channel] += (target - endGain[channel]) * coefficient;
            }
        }
        public float Apply(int channel, int sample, float value)
        {
            // Sample 0 gets 1/128 of the ramp, and sample 127 reaches endGain.
            double t = (sample + 1) / 128.0;
            return (float)(value * (startGain[channel] + (endGain[channel] - startGain[channel]) * t));
        }
        public void ResetChannel(int channel)
        {
            // Dropping a reset channel's win lets the next hop choose afresh.
            if (winner == channel) winner = -1;
            noiseFloor[channel] = -80;
            startGain[channel] = endGain[channel] = 1;
            hold[channel] = 0;
        }
        public void Reset() { Array.Fill(noiseFloor, -80); ResetSelection(); }
        private void ResetSelection()
        {
            winner = -1;
            Array.Clear(hold);
            Array.Fill(startGain, 1);
            Array.Fill(endGain, 1);
        }
    }
}
