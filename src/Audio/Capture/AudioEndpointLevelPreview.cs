/*
 * Samples one endpoint's peak meter on a background task every interval (100 ms by default) and
 * exposes the latest value in dBFS. Each Start builds a new State with its own cancellation
 * source, worker and sample, publishes it as current, and stops the previous State in the
 * background, so an outgoing worker only ever writes into its own State. Readers of Dbfs see
 * negative infinity when nothing is running or the last sample is older than 500 ms.
 */
using System.Diagnostics;
using NAudio.CoreAudioApi;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Audio.Capture;

/// <summary>
/// Publishes the latest endpoint peak atomically for periodic readers.
/// Both endpoint switching and shutdown wait for the worker task asynchronously.
/// </summary>
internal sealed class AudioEndpointLevelPreview : IDisposable
{
    private readonly Func<string, IAudioEndpointPeakReader> openReader;
    private readonly TimeSpan interval;
    private State current;
    private bool disposed;
    private readonly object lifecycle = new();

    internal AudioEndpointLevelPreview(Func<string, IAudioEndpointPeakReader> openReader = null,
                                       TimeSpan? interval = null)
    {
        this.openReader = openReader ?? OpenEndpoint;
        this.interval = interval ?? TimeSpan.FromMilliseconds(100);
    }

    internal double Dbfs
    {
        get
        {
            State state = Volatile.Read(ref current);
            if (state == null) return double.NegativeInfinity;

            long timestamp = Interlocked.Read(ref state.Timestamp);
            // A timestamp of 0 means there is no sample yet or the worker has finished.
            if (timestamp == 0
                || Stopwatch.GetElapsedTime(timestamp) > TimeSpan.FromMilliseconds(500))
            {
                return double.NegativeInfinity;
            }

            // CompareExchange with equal values reads the double atomically without changing it.
            return Interlocked.CompareExchange(ref state.Dbfs, 0, 0);
        }
    }

    internal void Start(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || deviceId == "null")
        {
            _ = StopAsync();
            return;
        }

        State next;
        State previous;
        lock (lifecycle)
        {
            // Asking for the same device while its worker is live is a no-op; a completed worker,
            // for instance one that failed to open the device, lets the same id restart.
            if (disposed || current?.DeviceId == deviceId && !current.Worker.IsCompleted) return;

            next = new State(deviceId);
            next.Worker = Task.Run(() => ReadAsync(next));
            previous = current;
            Volatile.Write(ref current, next);
        }
        // The old worker is cancelled outside the lock and is not awaited here.
        _ = StopStateAsync(previous);
    }

    internal Task StopAsync()
    {
        State previous;
        lock (lifecycle)
        {
            previous = current;
            Volatile.Write(ref current, null);
        }
        return StopStateAsync(previous);
    }

    private static async Task StopStateAsync(State state)
    {
        if (state == null) return;

        state.Cancellation.Cancel();
        try
        {
            // The token source is disposed only after the worker ends, so its Task.Delay never
            // sees a disposed source.
            await state.Worker.ConfigureAwait(false);
        }
        finally
        {
            state.Cancellation.Dispose();
        }
    }

    private async Task ReadAsync(State state)
    {
        CancellationToken token = state.Cancellation.Token;
        try
        {
            using IAudioEndpointPeakReader reader = openReader(state.DeviceId);
            while (!token.IsCancellationRequested)
            {
                double dbfs = PeakToDbfs(reader.ReadPeak());
                Interlocked.Exchange(ref state.Dbfs, dbfs);
                Interlocked.Exchange(ref state.Timestamp, Stopwatch.GetTimestamp());
                await Task.Delay(interval, token).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            ClsLog.Warn("System output level preview unavailable: " + ex.GetType().Name);
        }
        finally
        {
            // Clearing on every exit makes Dbfs read negative infinity at once instead of after
            // the 500 ms staleness window.
            Interlocked.Exchange(ref state.Timestamp, 0);
            Interlocked.Exchange(ref state.Dbfs, double.NegativeInfinity);
        }
    }

    internal static double PeakToDbfs(double peak)
    {
        // Example: a peak of 0.5 gives 20 × log10(0.5) ≈ -6.02 dBFS, a peak of 1.5 is clamped to 1
        // and gives 0, and 0 or NaN gives negative infinity.
        return !double.IsFinite(peak) || peak <= 0
            ? double.NegativeInfinity
            : 20 * Math.Log10(Math.Min(1, peak));
    }

    private sealed class State(string deviceId)
    {
        internal readonly string DeviceId = deviceId;
        internal readonly CancellationTokenSource Cancellation = new();
        internal Task Worker;
        internal long Timestamp;
        internal double Dbfs = double.NegativeInfinity;
    }

    private static IAudioEndpointPeakReader OpenEndpoint(string deviceId)
    {
        // The enumerator is disposed once the device is fetched; the reader owns the device and
        // disposes it when the reader itself is disposed.
        using var enumerator = new MMDeviceEnumerator();
        return new EndpointPeakReader(enumerator.GetDevice(deviceId));
    }

    private sealed class EndpointPeakReader(MMDevice device) : IAudioEndpointPeakReader
    {
        public double ReadPeak()
        {
            // An inactive endpoint reads as 0, which maps to negative infinity.
            return device.State == DeviceState.Active ? device.AudioMeterInformation.MasterPeakValue : 0;
        }

        public void Dispose() => device.Dispose();
    }

    public void Dispose()
    {
        State previous;
        lock (lifecycle)
        {
            // From here on, Start returns without creating a worker.
            disposed = true;
            previous = current;
            Volatile.Write(ref current, null);
        }
        _ = StopStateAsync(previous);
    }
}
