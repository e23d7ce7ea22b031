/*
 * Gates several microphone inputs so that each 20 ms frame passes the loudest active speaker and
 * silences inputs that carry the same voice. Feed stores each PCM16 packet by sample position in a
 * ring for its input. Process then measures every aligned frame, tests input pairs for a shared
 * source through CompareSources, and picks a winner through Select with hysteresis. Each Decision
 * waits in a queue for a few frames, so a later confirmed switch can still relabel it.
 * FinalizeFrame writes gated, faded audio into each Output ring, and Publish returns packets per
 * input in arrival order through their send callbacks once every sample is finalized. Committed
 * positions survive Clear and resets, so audio once sent is never rewritten.
 */
using System.Numerics;

namespace ZalreLia.Audio.Mixer;

internal sealed partial class MixerStrongestMicrophoneProcessor : IDisposable
{
    /// <summary>
    /// Positions count samples at 16 kHz: 625 ticks of 100 ns make one sample. So Frame is 20 ms,
    /// WaitSamples 40 ms and MaximumPacketSamples 256 ms. Capacity must stay a power of two because
    /// Index masks with Capacity - 1.
    /// </summary>
    private const int Frame = 320, Capacity = 65536, MaximumPacketSamples = 4096, WaitSamples = 640,
        ConfirmationFrames = 2, VoiceHangoverFrames = 20, VoiceConfirmationFrames = 5,
        SustainedFrames = 10;
    /// <summary>
    /// A challenger whose level lead in dB reaches this needs only VoiceConfirmationFrames rather
    /// than SustainedFrames while speech holds the floor.
    /// </summary>
    private const double VoiceSwitchMargin = 6;
    /// <summary>
    /// Reloaded to 100 frames (2 s) whenever any input has speech, then counted down once per
    /// frame. While it runs, a challenger must itself be speaking to switch.
    /// </summary>
    private const int SpeechLeaseFrames = 100;
    /// <summary>
    /// Levels are in dB relative to full scale after subtracting each input's sensitivity. If the
    /// loudest input is below ActivityFloorDb, the frame counts as quiet. A duplicate of the
    /// current speaker needs only a 1.5 dB lead rather than 3 dB to take over.
    /// </summary>
    private const double ActivityFloorDb = -55, SwitchMarginDb = 3, SameSourceSwitchMarginDb = 1.5;
    /// <summary>
    /// The comparison window is 8 blocks of 80 samples, each taken every fourth position, so 8 × 80
    /// × 4 = 2560 samples (160 ms).
    /// </summary>
    private const int SourceWindow = 2560,
        SourceBlockCount = 8, SourceBlockSize = 80;
    /// <summary>
    /// Stretch factors for the right-hand input's sample spacing when testing a pair; with a shared
    /// capture clock only the first (1) is tried.
    /// </summary>
    private static readonly double[] SourceRates = [1, .98, 1.02, .96, 1.04];
    /// <summary>
    /// Indexed like SourceRates, so the index of the best coarse rate also selects its row in
    /// RefinedSourceOffsets.
    /// </summary>
    private static readonly int[][] SourceOffsets = [.. SourceRates.Select(SourceSampleOffsets)];
    /// <summary>
    /// For each coarse rate, nine finer rates from rate - 0.01 to rate + 0.01 in steps of 0.0025,
    /// indexed by refine + 4, so index 4 is the coarse rate itself.
    /// </summary>
    private static readonly int[][][] RefinedSourceOffsets = [.. SourceRates.Select(rate =>
        Enumerable.Range(-4, 9).Select(step => SourceSampleOffsets(rate + step * .0025)).ToArray())];
    /// <summary>
    /// Fine lags step by two samples, alternating around zero: 0, 2, -2, 4, -4 … up to ±160 around
    /// the best coarse lag.
    /// </summary>
    private static readonly int[] RefinementLags = [.. Enumerable.Range(0, 161)
        .Select(i => i == 0 ? 0 : ((i + 1) / 2 * 2) * (i % 2 == 1 ? 1 : -1))];
    // Coarse source lags step by eight samples, alternating around zero.
    private static readonly int[] SourceLags = [.. Enumerable.Range(0, 161)
        .Select(i => i == 0 ? 0 : ((i + 1) / 2 * 8) * (i % 2 == 1 ? 1 : -1))];

    /// <summary>
    /// Variance holds the sum of squared deviations of a left block's 80 samples, not divided by
    /// the count.
    /// </summary>
    private readonly record struct LeftCorrelationBlock(double Sum, double Variance);

    /// <summary>
    /// Per-input rings of raw and gated samples, indexed by absolute position. The position arrays
    /// tag which position each slot holds, so a slot whose tag differs from the position asked for
    /// counts as missing rather than returning audio from an earlier lap.
    /// </summary>
    private sealed class Timeline
    {
        public readonly short[] Input = new short[Capacity];
        public readonly short[] Output = new short[Capacity];
        public readonly long[] InputPosition = new long[Capacity];
        public readonly long[] OutputPosition = new long[Capacity];
        /// <summary>
        /// Packets waiting to be returned, in arrival order; each is sent once its last sample is
        /// finalized.
        /// </summary>
        public readonly Queue<Packet> Pending = new();
        /// <summary>
        /// First is the start of the current unbroken run (MaxValue when empty). Latest and
        /// Expected are one past its last sample, and Expected lets Feed snap a jittery timestamp
        /// onto the run.
        /// </summary>
        public long First = long.MaxValue;
        public long Latest = long.MinValue;
        public long Expected = long.MinValue;
        /// <summary>
        /// FinalizedUntil is one past the last gated Output sample and is reset with the run.
        /// CommittedUntil is only ever raised, so a later packet cannot resend positions already
        /// written.
        /// </summary>
        public long FinalizedUntil = long.MinValue;
        public long CommittedUntil = long.MinValue;

        public Timeline()
        {
            Array.Fill(InputPosition, long.MinValue);
            Array.Fill(OutputPosition, long.MinValue);
        }
    }

    /// <summary>
    /// DropUntil snapshots the input's CommittedUntil at arrival; samples before it come back as
    /// silence because earlier output already covered them.
    /// </summary>
    private sealed record Packet(long Start, byte[] Source, Action<byte[], byte[]> Send,
        long DropUntil);
    /// <summary>
    /// One frame's choice. Winner may be rewritten by Select until the decision leaves the queue.
    /// RawBest is the loudest unmuted input, Order ranks all inputs by level, and SameSource is a
    /// symmetric pair matrix.
    /// </summary>
    private sealed class Decision
    {
        public long Start;
        public int Winner;
        public int RawBest;
        public int[] Order;
        public bool[,] SameSource;
    }

    /// <summary>
    /// Maps a local channel index to the input's index in the configuration. Every per-channel
    /// array below uses the channel index, and the allowed bitmasks use one bit per channel.
    /// </summary>
    private readonly int[] slots;
    private readonly double[] sensitivity;
    private readonly double[] levels;
    private readonly IMixerSpeechActivity? activity;
    /// <summary>
    /// Counts down from VoiceHangoverFrames after the last frame with speech.
    /// </summary>
    private readonly int[] voiceHold;
    private readonly bool[] voice;
    /// <summary>
    /// Scratch PCM16 bytes of one frame per channel for the speech detector; missing samples stay
    /// zero.
    /// </summary>
    private readonly byte[][] vadFrames;
    private readonly bool[] muted;
    private readonly Timeline[] timelines;
    private readonly MixerMicrophoneAlignment alignment;
    private readonly bool sharedCaptureClock;
    /// <summary>
    /// Per ordered pair; only HasValidatedFit is read here, and both pair caches are cleared
    /// whenever any timeline resets.
    /// </summary>
    private readonly MixerSourcePredictor[,] sourceModels;
    /// <summary>
    /// The stretch offsets and lag that last matched a pair, tried on the next frame before any
    /// search.
    /// </summary>
    private readonly (int[]? Offsets, int Lag)[,] waveformMatches;
    private readonly short[] sourceFirst = new short[MixerSourcePredictor.Context],
        sourceSecond = new short[MixerSourcePredictor.Context];
    /// <summary>
    /// Aligned start of the next frame to decide; MinValue until the first packet after a clear.
    /// </summary>
    private long frameStart = long.MinValue;
    /// <summary>
    /// committedUntil survives Clear, so frameStart restarts no earlier than output already
    /// committed.
    /// </summary>
    private long finalizedUntil = long.MinValue, committedUntil = long.MinValue, latestArrivalStart = long.MinValue;
    private readonly Queue<Decision> decisions = new();
    /// <summary>
    /// winner is the channel holding the floor (-1 for none), candidate the challenger being
    /// confirmed, and previousAllowed the last finalized bitmask.
    /// </summary>
    private int winner = -1, candidate = -1, previousAllowed;
    private int speechLeaseFrames;
    private bool disposed;
    /// <summary>
    /// The last two queued decisions, kept to bridge a one-frame gap in a same-source match.
    /// </summary>
    private Decision? previousComparison;
    private Decision? latestComparison;
    private int candidateFrames, quietFrames;
    /// <summary>
    /// Counts frames decided with missing samples, plus oversized packets.
    /// </summary>
    public long UncertainWindows { get; private set; }
    /// <summary>
    /// Counts packets that arrived wholly or partly behind committed output.
    /// </summary>
    public long LatePackets { get; private set; }
    // Active arbitration slot for the manual routing display; -1 unless exactly one member holds the floor.
    public int SelectedSlot => previousAllowed != 0 && (previousAllowed & (previousAllowed - 1)) == 0
        ? slots[BitOperations.TrailingZeroCount(previousAllowed)] : -1;
    public bool AlignmentReady => alignment.Calibrated;
    public long AlignmentUpdates => alignment.Updates;
    /// <summary>
    /// Converts the alignment delay from samples to milliseconds at 16 samples per ms, truncating:
    /// 500 samples gives 31. An unknown slot gives 0.
    /// </summary>
    public int AlignmentDelayMilliseconds(int slot)
    {
        int channel = Array.IndexOf(slots, slot);
        return channel < 0 ? 0 : alignment.Delay(channel) / 16;
    }
    /// <summary>
    /// Samples held in pending packets across all inputs; each PCM16 sample is two bytes.
    /// </summary>
    public int BufferedSamples => timelines.Sum(t => t.Pending.Sum(p => p.Source.Length / 2));
    /// <summary>
    /// Only microphone inputs get a channel; Feed returns packets from any other input unchanged.
    /// </summary>
    public MixerStrongestMicrophoneProcessor(MixerConfiguration configuration,
        IMixerSpeechActivity? activity = null)
    {
        this.activity = activity;
        slots = [.. configuration.Inputs.Select((x, i) => (x, i))
            .Where(x => x.x.Kind == MixerInputKind.Microphone).Select(x => x.i)];
        sensitivity = [.. slots.Select(i => MixerConfiguration.ClampSensitivity(
            configuration.Inputs[i].CrosstalkSensitivityDecibels))];
        muted = [.. slots.Select(i => configuration.Inputs[i].Muted)];
        levels = new double[slots.Length];
        timelines = [.. slots.Select(_ => new Timeline())];
        voiceHold = new int[slots.Length];
        voice = new bool[slots.Length];
        vadFrames = [.. slots.Select(_ => new byte[WaitSamples])];
        MixerInput[] microphones = [.. slots.Select(i => configuration.Inputs[i])];
        // Distinct channels of one multichannel WASAPI endpoint share a capture clock.
        sharedCaptureClock = microphones.Length >= 2 && microphones.All(input =>
            input.Backend == MixerCaptureBackend.Wasapi &&
            !string.IsNullOrWhiteSpace(input.EndpointId) &&
            input.EndpointId == microphones[0].EndpointId &&
            input.ChannelIndex >= 0) && microphones.Select(input => input.ChannelIndex).Distinct().Count()
            == microphones.Length;
        alignment = new(slots.Length, muted, sharedCaptureClock);
        sourceModels = new MixerSourcePredictor[slots.Length, slots.Length];
        waveformMatches = new (int[]?, int)[slots.Length, slots.Length];
    }
    /// <summary>
    /// Maps an absolute position to its ring slot: position 65 540 lands in slot 4.
    /// </summary>
    private static int Index(long position) => (int)(position & (Capacity - 1));
    /// <summary>
    /// Gating needs at least two microphones; with one, Feed returns packets unchanged.
    /// </summary>
    public bool Accepts(int slot) => slots.Length >= 2 && Array.IndexOf(slots, slot) >= 0;
    /// <summary>
    /// Muting takes effect before the flush, so the remaining frames are finalized without that
    /// input. Unmuting takes effect only after the flush, so buffered audio is finalized under the
    /// old state. Clear and the final state change run even if Flush throws.
    /// </summary>
    public void SetMuted(int slot, bool value)
    {
        int c = Array.IndexOf(slots, slot);
        if (c < 0 || muted[c] == value) return;
        if (value) muted[c] = true;
        try { Flush(); } finally { Clear(); muted[c] = value; }
    }
    /// <summary>
    /// send receives the gated audio first and the original packet second. It may run at once, for
    /// pass-through or silence, or during a later call on this processor for any input, once the
    /// packet is finalized.
    /// </summary>
    public void Feed(int slot, byte[] pcm, long qpc100ns, Action<byte[], byte[]> send)
    {
        int channel = Array.IndexOf(slots, slot);
        if (channel < 0 || slots.Length < 2) { send(pcm, pcm); return; }
        if (pcm.Length == 0) return;
        if (pcm.Length % 2 != 0) throw new ArgumentException("Expected mono PCM16.", nameof(pcm));
        // An oversized packet restarts everything. Pending audio from every input comes back as
        // silence, and this packet is silenced too.
        if (pcm.Length / 2 > MaximumPacketSamples)
        {
            FlushSilence();
            Clear();
            UncertainWindows++;
            send(new byte[pcm.Length], pcm);
            return;
        }
        // Converts 100 ns ticks to 16 kHz sample positions, 625 ticks per sample, so 10 000 000
        // ticks becomes position 16 000.
        long start = (long)Math.Round(qpc100ns / 625.0);
        var timeline = timelines[channel];
        // Jitter up to one frame is absorbed: a packet stamped 16 010 when 16 000 was expected is
        // placed at 16 000, keeping the run unbroken.
        if (timeline.Expected != long.MinValue && Math.Abs(start - timeline.Expected) <= Frame)
            start = timeline.Expected;
        long droppedBefore = timeline.CommittedUntil;
        // A packet that ends at or before committed output cannot be used and comes back as
        // silence.
        if (start + pcm.Length / 2 <= droppedBefore)
        {
            LatePackets++;
            send(new byte[pcm.Length], pcm);
            return;
        }
        // A packet more than 32 768 samples ahead of the frame being decided silences pending
        // audio and restarts all inputs. Any other jump in this input's run restarts only this
        // input.
        if (frameStart != long.MinValue && start - alignment.Delay(channel) - frameStart > 32768)
        {
            FlushSilence();
            Clear();
        }
        else if (timeline.Expected != long.MinValue && start != timeline.Expected)
            ResetTimeline(channel);
        // A partly late packet is still kept; its committed head is silenced through DropUntil.
        if (start < droppedBefore)
            LatePackets++;
        // The bytes are copied, so the caller may reuse its buffer.
        timeline.Pending.Enqueue(new(start, (byte[])pcm.Clone(), send,
            timeline.CommittedUntil));
        // Decodes little-endian PCM16 into the ring, tagging each slot with its position.
        for (int i = 0; i < pcm.Length / 2; i++)
        {
            long pos = start + i;
            int storage = Index(pos);
            timeline.Input[storage] = (short)(pcm[2 * i] | (pcm[2 * i + 1] << 8));
            timeline.InputPosition[storage] = pos;
        }
        timeline.First = Math.Min(timeline.First, start);
        timeline.Latest = timeline.Expected = start + pcm.Length / 2;
        alignment.Observe(channel, start, pcm);
        latestArrivalStart = Math.Max(latestArrivalStart, start);
        // The first frame aligns down to a frame boundary, so start 16 170 gives 16 000, unless
        // committed output already reaches further.
        if (frameStart == long.MinValue)
            frameStart = Math.Max(committedUntil,
                (long)Math.Floor(start / (double)Frame) * Frame);
        Process(false);
        Publish();
    }

    /// <summary>
    /// Drops one input's run together with its alignment and speech state; its pending packets are
    /// returned at once.
    /// </summary>
    public void ResetInput(int slot) {
        int channel = Array.IndexOf(slots, slot);
        if (channel >= 0) { ResetTimeline(channel); alignment.ResetChannel(channel); activity?.Reset(slot); voiceHold[channel] = 0; voice[channel] = false; }
    }

    /// <summary>
    /// The pair caches and the gap bridge are cleared for all pairs, because any pair with this
    /// input may no longer line up. Pending packets are returned immediately. Finalized samples
    /// come back gated. Undecided samples come back raw if the input was allowed in the last frame,
    /// and as silence otherwise.
    /// </summary>
    private void ResetTimeline(int channel) {
        Array.Clear(sourceModels);
        Array.Clear(waveformMatches);
        previousComparison = latestComparison = null;
        Timeline timeline = timelines[channel];
        bool passed = !muted[channel] && (previousAllowed & (1 << channel)) != 0;
        while (timeline.Pending.Count > 0) PublishPacket(timeline, timeline.Pending.Dequeue(), passed);
        timeline.First = long.MaxValue; timeline.Latest = timeline.Expected = timeline.FinalizedUntil = long.MinValue;
        Array.Fill(timeline.InputPosition, long.MinValue); Array.Fill(timeline.OutputPosition, long.MinValue);
        // The challenger is dropped whichever input reset.
        if (winner == channel) winner = -1; candidate = -1;
        candidateFrames = quietFrames = 0;
    }

    /// <summary>
    /// Decides frames while enough aligned audio has arrived. Without flushing, it waits for
    /// alignment and for lookahead beyond the frame on every input. It gives up on a lagging input
    /// once the newest arrival is MaximumOffset plus WaitSamples further ahead. Flushing decides
    /// every frame up to the newest sample, then finalizes all queued decisions.
    /// </summary>
    private void Process(bool flushing)
    {
        if (frameStart == long.MinValue || (!flushing && !alignment.Ready)) return;
        static long LocalLatest(Timeline t, MixerMicrophoneAlignment alignment, int channel) =>
            t.Latest == long.MinValue ? long.MinValue : t.Latest - alignment.Delay(channel);
        long latest = timelines.Select((t, c) => LocalLatest(t, alignment, c)).Max();
        // MinValue while any input has no data, which leaves only the arrival test to release a
        // frame.
        long minimumLatest = timelines.Select((t, c) => LocalLatest(t, alignment, c)).Min();
        int lookahead = alignment.LookaheadSamples;
        long shortCaptureStart = long.MinValue;
        // With a shared clock, frames wait for extra lookahead until 5824 samples after the most
        // recent run start. For example, a frame 1000 samples after that start needs 4824 samples
        // of lookahead.
        if (sharedCaptureClock)
            foreach (var timeline in timelines)
                if (timeline.First != long.MaxValue) shortCaptureStart = Math.Max(shortCaptureStart, timeline.First);
        while (true)
        {
            long required = sharedCaptureClock
                ? Math.Max(lookahead, 5824 - Math.Max(0, frameStart - shortCaptureStart))
                : lookahead;
            if (!(flushing ? frameStart < latest : latest >= frameStart + Frame + required &&
                   (minimumLatest >= frameStart + Frame + required ||
                    latestArrivalStart >= frameStart + Frame + required + alignment.MaximumOffset + WaitSamples)))
                break;
            bool complete = true;
            for (int channel = 0; channel < timelines.Length; channel++)
            {
                double sum = 0;
                int count = 0;
                Array.Clear(vadFrames[channel]);
                for (int i = 0; i < Frame; i++)
                {
                    long pos = frameStart + i + alignment.Delay(channel);
                    int storage = Index(pos);
                    if (timelines[channel].InputPosition[storage] == pos)
                    {
                        double sample = timelines[channel].Input[storage] / 32768.0;
                        sum += sample * sample;
                        count++;
                        short value = timelines[channel].Input[storage];
                        vadFrames[channel][2 * i] = (byte)value;
                        vadFrames[channel][2 * i + 1] = (byte)(value >> 8);
                    }
                }
                complete &= count == Frame;
                // Level is mean power in dB over the present samples, minus sensitivity. A
                // full-scale sine has mean square 0.5, about -3 dB, so with 6 dB sensitivity it
                // scores -9. The 1e-16 floor caps silence at -160 dB, and muted or empty inputs
                // get negative infinity.
                double level = muted[channel] || count == 0 ? double.NegativeInfinity :
                    10 * Math.Log10(Math.Max(1e-16, sum / count)) - sensitivity[channel];
                levels[channel] = level;
                voice[channel] = activity?.HasSpeech(slots[channel], vadFrames[channel]) ?? false;
                voiceHold[channel] = voice[channel] ? VoiceHangoverFrames :
                    Math.Max(0, voiceHold[channel] - 1);
            }
            speechLeaseFrames = voice.Any(value => value) ? SpeechLeaseFrames :
                Math.Max(0, speechLeaseFrames - 1);
            if (!complete) UncertainWindows++;
            // Loudest unmuted channel, or -1 if all are muted. Order below ranks every channel,
            // muted ones included, and Allowed skips them.
            int raw = Enumerable.Range(0, levels.Length).Where(c => !muted[c])
                .OrderByDescending(c => levels[c]).DefaultIfEmpty(-1).First();
            var sameSource = CompareSources(frameStart);
            int selected = Select(sameSource);
            EnqueueDecision(new()
            {
                Start = frameStart,
                Winner = selected,
                RawBest = raw,
                Order = Enumerable.Range(0, levels.Length).OrderByDescending(c => levels[c]).ToArray(),
                SameSource = sameSource,
            });
            // Decisions wait two frames, or ten (200 ms) with a speech detector, so a confirmed
            // switch can still relabel them before their audio is written.
            if (decisions.Count >= (activity is null ? ConfirmationFrames : SustainedFrames))
                FinalizeFrame(decisions.Dequeue());
            frameStart += Frame;
            Publish();
        }
        if (flushing)
        {
            while (decisions.Count > 0) FinalizeFrame(decisions.Dequeue());
            Publish();
        }
    }
    /// <summary>
    /// If a pair matched both two frames ago and now, the frame between is marked as matched too,
    /// so a single missed frame does not let a duplicate through.
    /// </summary>
    private void EnqueueDecision(Decision decision)
    {
        if (previousComparison is not null)
            for (int a = 0; a < slots.Length; a++)
                for (int b = a + 1; b < slots.Length; b++)
                    if (previousComparison.SameSource[a, b] && decision.SameSource[a, b])
                        latestComparison!.SameSource[a, b] = latestComparison.SameSource[b, a] = true;
        previousComparison = latestComparison;
        latestComparison = decision;
        decisions.Enqueue(decision);
    }
    /// <summary>
    /// Starts from the current winner, so a tie in level keeps it, then takes any strictly louder
    /// unmuted input. A differing input must lead by a margin for several frames to take the floor.
    /// </summary>
    private int Select(bool[,] sameSource)
    {
        int loudest = winner >= 0 && !muted[winner] ? winner : -1;
        for (int i = 0; i < levels.Length; i++)
            if (!muted[i] && (loudest < 0 || levels[i] > levels[loudest])) loudest = i;
        // Quiet frames keep the current winner until 10 arrive in a row, or 20 with a speech
        // detector, and then release the floor.
        if (loudest < 0 || levels[loudest] < ActivityFloorDb)
        {
            candidate = -1;
            candidateFrames = 0;
            quietFrames++;
            if (quietFrames >= (activity is null ? SustainedFrames : VoiceHangoverFrames)) winner = -1;
            return winner;
        }
        quietFrames = 0;
        if (winner < 0 || muted[winner])
        {
            winner = loudest;
            candidate = -1;
            candidateFrames = 0;
        }
        else if (loudest != winner)
        {
            bool duplicate = sameSource[winner, loudest];
            double margin = levels[loudest] - levels[winner];
            bool speaking = voice[loudest] || (duplicate && voiceHold[loudest] > 0);
            if (margin < (duplicate ? SameSourceSwitchMarginDb : SwitchMarginDb) ||
                (activity is not null && speechLeaseFrames > 0 && !speaking))
            {
                // A weak duplicate or a card that has not spoken during the decision cannot
                // preempt the current speaker just because it has the higher level.
                candidate = -1;
                candidateFrames = 0;
                return winner;
            }
            if (candidate == loudest) candidateFrames++;
            else
            {
                candidate = loudest;
                candidateFrames = 1;
            }
            // Confirmation takes two frames without a detector, without recent speech, or once the
            // winner's hangover has ended. Otherwise it takes five frames at a lead of 6 dB or
            // more, and ten below that.
            int required = activity is null || speechLeaseFrames == 0 || voiceHold[winner] == 0
                ? ConfirmationFrames
                : margin >= VoiceSwitchMargin ? VoiceConfirmationFrames : SustainedFrames;
            if (candidateFrames >= required)
            {
                // These are the frames where the challenger already led before this one: with five
                // required, the last four queued decisions are eligible for relabelling.
                int crossedFrames = candidateFrames - 1;
                winner = loudest;
                candidate = -1;
                candidateFrames = 0;
                // Finalized frames stay unchanged; deferred decisions whose loudest input was the
                // new winner are reassigned to it.
                foreach (var deferred in decisions.Skip(Math.Max(0, decisions.Count - crossedFrames)))
                    if (deferred.RawBest == loudest) deferred.Winner = loudest;
            }
        }
        else
        {
            candidate = -1;
            candidateFrames = 0;
        }
        return winner;
    }
    /// <summary>
    /// Returns a symmetric matrix marking pairs that carry the same sound. The 2560-sample window
    /// ends at the current frame but is pulled back to leave WaitSamples before the shorter input's
    /// end. Frame 10 000 with data to 10 500 gives a start of 7300 rather than 7760. The cached
    /// match is tried first, then a coarse search, a fine search, and finally PredictSameSource.
    /// </summary>
    private bool[,] CompareSources(long frame)
    {
        var result = new bool[slots.Length, slots.Length];
        Span<LeftCorrelationBlock> leftBlocks = stackalloc LeftCorrelationBlock[SourceBlockCount];
        for (int left = 0; left < slots.Length; left++)
            for (int right = left + 1; right < slots.Length; right++)
            {
                if (muted[left] || muted[right] || timelines[left].Latest == long.MinValue ||
                    timelines[right].Latest == long.MinValue) continue;
                long availableEnd = Math.Min(
                    timelines[left].Latest - alignment.Delay(left),
                    timelines[right].Latest - alignment.Delay(right));
                // Skips a pair when the frame is more than 40 ms past the audio both inputs have
                // supplied.
                if (frame > availableEnd + WaitSamples) continue;
                long availableStart = Math.Max(
                    timelines[left].First - alignment.Delay(left),
                    timelines[right].First - alignment.Delay(right));
                long start = Math.Max(availableStart, Math.Min(frame - SourceWindow + Frame,
                    availableEnd - SourceWindow - WaitSamples));
                // A constant source gives no slope to match.
                if (!HasVariation(left, start - WaitSamples, SourceWindow + 2 * WaitSamples) ||
                    !HasVariation(right, start - WaitSamples, SourceWindow + 2 * WaitSamples)) continue;
                // Left block statistics depend only on the left input and the window, so one
                // preparation serves every rate and lag tried for a pair. The value 8 means no
                // block is prepared yet for this pair.
                int refinedBlocks = SourceBlockCount;
                var cached = waveformMatches[left, right];
                // A quick test on blocks 4 to 7, the newest half of the window, runs before the
                // full eight-block test; both must reach 0.85.
                if (cached.Offsets is not null && WaveCorrelation(left, right, start, cached.Offsets,
                        cached.Lag, leftBlocks, ref refinedBlocks, 4) >= .85 &&
                    WaveCorrelation(left, right, start, cached.Offsets, cached.Lag, leftBlocks,
                        ref refinedBlocks) >= .85)
                {
                    result[left, right] = result[right, left] = true;
                    continue;
                }
                double best = 0;
                int bestRate = 0;
                int bestLag = 0;
                // With a shared capture clock no stretch is tried. Otherwise five rates times 161
                // lags (±640 in steps of 8) are scanned, stopping at the first full match.
                for (int rate = 0; rate < (sharedCaptureClock ? 1 : SourceRates.Length); rate++)
                {
                    foreach (int lag in SourceLags)
                    {
                        double correlation = WaveCorrelation(left, right, start, SourceOffsets[rate],
                            lag, leftBlocks, ref refinedBlocks, 4);
                        if (correlation > best)
                        {
                            best = correlation;
                            bestRate = rate;
                            bestLag = lag;
                        }
                        if (correlation >= .85 && WaveCorrelation(left, right, start, SourceOffsets[rate],
                                lag, leftBlocks, ref refinedBlocks) >= .85)
                        {
                            waveformMatches[left, right] = (SourceOffsets[rate], lag);
                            result[left, right] = result[right, left] = true;
                            break;
                        }
                    }
                    if (result[left, right]) break;
                }
                // A near miss of 0.6 or more is refined with nine rates within ±0.01 of the best
                // and lags ±160 in steps of 2 around the best lag, each tested on all blocks.
                if (!result[left, right] && best >= .6)
                {
                    int minimum = sharedCaptureClock ? 0 : -4, maximum = sharedCaptureClock ? 0 : 4;
                    for (int refine = minimum;
                        refine <= maximum && !result[left, right]; refine++)
                    {
                        var offsets = RefinedSourceOffsets[bestRate][refine + 4];
                        foreach (int deltaLag in RefinementLags)
                            if (WaveCorrelation(left, right, start, offsets, bestLag + deltaLag,
                                    leftBlocks, ref refinedBlocks) >= .85)
                            {
                                waveformMatches[left, right] = (offsets, bestLag + deltaLag);
                                result[left, right] = result[right, left] = true;
                                break;
                            }
                    }
                }
                // best holds only quick scores from the coarse search, so this gate reflects that
                // search alone.
                bool passedWaveform = best >= .35;
                if (result[left, right]) continue;
                // Without a passed waveform test, prediction runs only for a pair with a validated fit.
                if (!passedWaveform && !(sourceModels[left, right]?.HasValidatedFit == true ||
                                         sourceModels[right, left]?.HasValidatedFit == true)) continue;
                if (PredictSameSource(left, right, frame, availableStart, availableEnd, passedWaveform))
                    result[left, right] = result[right, left] = true;
            }
        return result;
    }

    /// <summary>
    /// Tests every fourth sample of a span for any spread. The sum of squared deviations must
    /// exceed 1 in raw sample units, so a constant or all-missing span fails.
    /// </summary>
    private bool HasVariation(int channel, long start, int length)
    {
        double sum = 0, squares = 0;
        int count = 0;
        var timeline = timelines[channel];
        start += alignment.Delay(channel);
        for (int i = 0; i < length; i += 4) {
            long pos = start + i;
            int storage = Index(pos);
            if (timeline.InputPosition[storage] != pos) continue;
            double sample = timeline.Input[storage];
            sum += sample;
            squares += sample * sample;
            count++;
        }
        return count > 0 && squares - sum * sum / count > 1;
    }

    /// <summary>
    /// Stretches the 4-sample spacing about the window centre at 1280. Rate 1 gives 0, 4 … 2556,
    /// while rate 1.02 gives -26 at i = 0, 1280 at i = 320 and 2582 at i = 639.
    /// </summary>
    private static int[] SourceSampleOffsets(double rate) =>
        [.. Enumerable.Range(0, WaitSamples).Select(i => (int)Math.Round((i * 4 - 1280) * rate) + 1280)];

    /// <summary>
    /// Succeeds when first to last lies inside the current run, within the last Capacity samples,
    /// and does not wrap past the ring end. The caller then reads Input directly without checking
    /// position tags.
    /// </summary>
    private static bool TryGetLinearOffset(Timeline timeline, long first, long last, out int index)
    {
        index = Index(first);
        return first >= timeline.First && last < timeline.Latest &&
               first >= timeline.Latest - Capacity && last - first < Capacity - index;
    }
    /// <summary>
    /// Correlates the left input, read every fourth position, with the right input at the stretched
    /// offsets plus lag, over blocks from firstBlock on. When both spans are contiguous in the
    /// ring, it prepares any left blocks before firstPreparedBlock and hands off to
    /// ContiguousWaveCorrelation.
    /// </summary>
    private double WaveCorrelation(int a, int b, long start, int[] offsets, int lag,
        Span<LeftCorrelationBlock> leftBlocks, ref int firstPreparedBlock, int firstBlock = 0)
    {
        // Correlation is averaged over 80-sample blocks. Blocks without enough matching stored
        // samples contribute nothing.
        double blockCorrelation = 0;
        int usable = 0;
        var left = timelines[a];
        var right = timelines[b];
        long leftBase = start + alignment.Delay(a);
        long rightBase = start + alignment.Delay(b) + lag;
        int cachedLeftStart = firstBlock * SourceBlockSize;
        int cachedLeftEnd = SourceBlockCount * SourceBlockSize - 1;
        if (TryGetLinearOffset(left, leftBase + cachedLeftStart * 4,
                leftBase + cachedLeftEnd * 4, out int cachedLeftBase) &&
            TryGetLinearOffset(right, rightBase + offsets[cachedLeftStart],
                rightBase + offsets[cachedLeftEnd], out int cachedRightBase))
        {
            // Shifts the bases back to block 0, so index i maps to base + 4i on the left and base
            // + offsets[i] on the right.
            int localLeftBase = cachedLeftBase - cachedLeftStart * 4;
            if (firstBlock < firstPreparedBlock)
            {
                PrepareLeftCorrelationBlocks(left.Input, localLeftBase, leftBlocks, firstBlock,
                    firstPreparedBlock);
                firstPreparedBlock = firstBlock;
            }
            return ContiguousWaveCorrelation(left.Input, right.Input, localLeftBase,
                cachedRightBase - offsets[cachedLeftStart], offsets, leftBlocks, firstBlock);
        }

        for (int block = firstBlock; block < SourceBlockCount; block++)
        {
            double leftSum = 0, rightSum = 0, leftSquare = 0, rightSquare = 0, product = 0;
            int count = 0;
            for (int i = block * SourceBlockSize; i < (block + 1) * SourceBlockSize; i++)
            {
                long leftPosition = leftBase + i * 4;
                long rightPosition = rightBase + offsets[i];
                int leftStorage = Index(leftPosition), rightStorage = Index(rightPosition);
                if (left.InputPosition[leftStorage] == leftPosition &&
                    right.InputPosition[rightStorage] == rightPosition)
                {
                    double x = left.Input[leftStorage], y = right.Input[rightStorage];
                    leftSum += x;
                    rightSum += y;
                    leftSquare += x * x;
                    rightSquare += y * y;
                    product += x * y;
                    count++;
                }
            }
            double leftVariance = leftSquare - leftSum * leftSum / Math.Max(1, count);
            double rightVariance = rightSquare - rightSum * rightSum / Math.Max(1, count);
            // A block counts only with at least 72 of 80 samples present and some spread in both
            // inputs. Math.Max above only avoids dividing by zero when no sample matched.
            if (count >= 72 && leftVariance > 1 && rightVariance > 1)
            {
                blockCorrelation += (product - leftSum * rightSum / count) /
                    Math.Sqrt(leftVariance * rightVariance);
                usable++;
            }
        }
        // The sign is removed after averaging, so consistently inverted polarity still matches,
        // while blocks of opposite sign cancel.
        return usable == 0 ? 0 : Math.Abs(blockCorrelation / usable);
    }

    /// <summary>
    /// Stores each left block's sum and sum of squared deviations; the int sum cannot overflow,
    /// since 80 × 32 768 fits easily.
    /// </summary>
    private static void PrepareLeftCorrelationBlocks(short[] samples, int baseA,
        Span<LeftCorrelationBlock> leftBlocks, int firstBlock, int endBlock)
    {
        for (int block = firstBlock; block < endBlock; block++)
        {
            int sum = 0;
            long power = 0;
            for (int i = block * SourceBlockSize; i < (block + 1) * SourceBlockSize; i++)
            {
                int value = samples[baseA + i * 4];
                sum += value;
                power += (long)value * value;
            }
            double leftSum = sum;
            leftBlocks[block] = new(leftSum, power - leftSum * leftSum / SourceBlockSize);
        }
    }
    /// <summary>
    /// Builds the bitmask of inputs that may pass. The winner comes first, then the rest by level,
    /// and each unmuted input is admitted unless it matches one already admitted. With Order [2, 0,
    /// 1], winner 0 and inputs 0 and 2 matched, 0 is admitted, 2 is skipped as its duplicate, and 1
    /// joins, giving 0b011.
    /// </summary>
    private int Allowed(Decision decision)
    {
        int allowed = 0;
        foreach (int i in decision.Winner < 0 ? decision.Order : [decision.Winner, .. decision.Order])
            if (!muted[i] && (allowed & (1 << i)) == 0)
            {
                bool duplicate = false;
                for (int j = 0; j < slots.Length; j++)
                    if ((allowed & (1 << j)) != 0 && decision.SameSource[i, j]) duplicate = true;
                if (!duplicate) allowed |= 1 << i;
            }
        return allowed;
    }

    /// <summary>
    /// Writes one decided frame into every Output ring at each input's own aligned position,
    /// skipping committed positions. With a speech detector, a newly allowed input fades in over
    /// its first 80 samples, and one leaving in the next decision fades out over its last 80.
    /// Sample 0 is scaled by 1/80 and sample 319 by 0. No fade-in happens when nothing was allowed
    /// before.
    /// </summary>
    private void FinalizeFrame(Decision decision)
    {
        int allowed = Allowed(decision);
        // The next queued decision, or this one when none remains, decides the fade-out.
        int nextAllowed = decisions.Count == 0 ? allowed : Allowed(decisions.Peek());
        // Fill any gap since the last finalized position; only inputs allowed in both the previous
        // and the current decision keep their audio there.
        for (int channel = 0; channel < timelines.Length; channel++)
        {
            var timeline = timelines[channel];
            long localFrameStart = decision.Start + alignment.Delay(channel);
            if (timeline.FinalizedUntil != long.MinValue && localFrameStart > timeline.FinalizedUntil)
                for (long p = timeline.FinalizedUntil; p < localFrameStart; p++)
                {
                    int q = Index(p);
                    timeline.Output[q] = (allowed & previousAllowed & (1 << channel)) != 0 &&
                        !muted[channel] && timeline.InputPosition[q] == p ? timeline.Input[q] : (short)0;
                    timeline.OutputPosition[q] = p;
                }
        }
        for (int channel = 0; channel < timelines.Length; channel++)
            for (int i = 0; i < Frame; i++)
            {
            long pos = decision.Start + i + alignment.Delay(channel);
            int storage = Index(pos);
            var timeline = timelines[channel];
            // Committed audio is never rewritten.
            if (pos < timeline.CommittedUntil) continue;
            timeline.Output[storage] = (allowed & (1 << channel)) != 0 && !muted[channel] &&
                               timeline.InputPosition[storage] == pos ? timeline.Input[storage] : (short)0;
                if (activity is not null && (allowed & (1 << channel)) != 0)
                {
                    double fade = 1;
                    if (previousAllowed != 0 && (previousAllowed & (1 << channel)) == 0 && i < SourceBlockSize)
                        fade = Math.Min(fade, (i + 1) / (double)SourceBlockSize);
                    if ((nextAllowed & (1 << channel)) == 0 && i >= Frame - SourceBlockSize)
                        fade = Math.Min(fade, ((Frame - 1) - i) / (double)SourceBlockSize);
                    timeline.Output[storage] = (short)Math.Round(timeline.Output[storage] * fade);
                }
                timeline.OutputPosition[storage] = pos;
                timeline.FinalizedUntil = Math.Max(timeline.FinalizedUntil, pos + 1);
                timeline.CommittedUntil = Math.Max(timeline.CommittedUntil, pos + 1);
            }
        previousAllowed = allowed;
        finalizedUntil = decision.Start + Frame;
        committedUntil = Math.Max(committedUntil, finalizedUntil);
    }
    /// <summary>
    /// Returns packets per input in arrival order; a packet not yet fully finalized holds back
    /// those behind it.
    /// </summary>
    private void Publish()
    {
        foreach (var timeline in timelines)
            while (timeline.Pending.Count > 0)
            {
                var packet = timeline.Pending.Peek();
                if (packet.Start + packet.Source.Length / 2 > timeline.FinalizedUntil) break;
                PublishPacket(timeline, timeline.Pending.Dequeue());
            }
    }

    /// <summary>
    /// Samples before DropUntil stay silent and finalized samples come from Output. With
    /// keepUndecided, samples not yet finalized pass through raw; anything else is zero.
    /// </summary>
    private static void PublishPacket(Timeline timeline, Packet packet, bool keepUndecided = false)
    {
        var output = new byte[packet.Source.Length];
        for (int i = 0; i < output.Length / 2; i++)
        {
            long pos = packet.Start + i;
            if (pos < packet.DropUntil) continue;
            int storage = Index(pos);
            if (timeline.OutputPosition[storage] == pos)
            {
                short value = timeline.Output[storage];
                output[2 * i] = (byte)value;
                output[2 * i + 1] = (byte)(value >> 8);
            }
            else if (keepUndecided && pos >= timeline.FinalizedUntil)
            {
                output[2 * i] = packet.Source[2 * i];
                output[2 * i + 1] = packet.Source[2 * i + 1];
            }
        }
        packet.Send(output, packet.Source);
    }

    /// <summary>
    /// Decides and finalizes everything buffered without waiting for alignment or lookahead;
    /// packets not fully finalized stay pending.
    /// </summary>
    public void Flush()
    {
        Process(true);
    }
    /// <summary>
    /// Returns every pending packet as zeros alongside its original bytes and changes no other
    /// state, so callers pair it with Clear.
    /// </summary>
    public void FlushSilence()
    {
        foreach (var timeline in timelines)
            while (timeline.Pending.Count > 0)
            {
                var packet = timeline.Pending.Dequeue();
                packet.Send(new byte[packet.Source.Length], packet.Source);
            }
    }
    /// <summary>
    /// Restarts alignment, detection, pair matching and decisions, and discards pending packets
    /// without calling their send. Committed positions and the counters survive, so later packets
    /// cannot replay audio already sent.
    /// </summary>
    public void Clear()
    {
        foreach (var timeline in timelines)
        {
            timeline.Pending.Clear();
            timeline.First = long.MaxValue;
            timeline.Latest = timeline.Expected = timeline.FinalizedUntil = long.MinValue;
            Array.Fill(timeline.InputPosition, long.MinValue);
            Array.Fill(timeline.OutputPosition, long.MinValue);
        }
        Array.Clear(sourceModels);
        Array.Clear(waveformMatches);
        previousComparison = latestComparison = null;
        alignment.Reset();
        activity?.Reset(null);
        Array.Clear(voiceHold);
        Array.Clear(voice);
        speechLeaseFrames = 0;
        decisions.Clear();
        frameStart = finalizedUntil = latestArrivalStart = long.MinValue;
        candidate = winner = -1;
        previousAllowed = 0;
        quietFrames = candidateFrames = 0;
    }
    /// <summary>
    /// Runs only once. The processor disposes the speech detector it was given, even if Clear
    /// throws.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        try { Clear(); }
        finally { activity?.Dispose(); }
    }
}
