/*
 * Serializes restart requests into one loop: each pass awaits stop, then start, and it repeats
 * until a start finishes with no newer request having arrived. Requests made while the loop runs
 * only bump the revision. If a start is in flight, they also ask it to abort, and they share the
 * same Completion task. Completion always ends successfully. A start failure goes to the failure
 * callback instead, unless the runner was canceled or current reports false.
 */
using System.Threading.Tasks;

namespace ZalreLia.Audio.Mixer;

internal sealed class MixerReconfigurationRunner
{
    private readonly Func<bool> current;
    private readonly Func<bool> shouldStart;
    private readonly Func<Task> stop, start;
    private readonly Action cancelStart;
    private readonly Action<Exception> failed;
    private long revision;
    private bool starting;
    public bool IsRunning { get; private set; }
    public bool IsCanceled { get; private set; }
    public Task Completion { get; private set; } = Task.CompletedTask;
    internal MixerReconfigurationRunner(Func<bool> current, Func<bool> shouldStart, Func<Task> stop, Func<Task> start, Action cancelStart, Action<Exception> failed)
    { this.current = current; this.shouldStart = shouldStart; this.stop = stop; this.start = start; this.cancelStart = cancelStart; this.failed = failed; }
    public Task Request()
    {
        if (IsCanceled) return Completion;
        revision++;
        if (IsRunning)
        {
            if (starting) cancelStart?.Invoke();
            return Completion;
        }
        IsRunning = true;
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Completion = done.Task;
        // Run executes synchronously up to its first await, so IsRunning and Completion are
        // already set for any request made during stop.
        _ = Run(done);
        return Completion;
    }
    public void Cancel() { IsCanceled = true; if (starting) cancelStart?.Invoke(); }
    private async Task Run(TaskCompletionSource completion)
    {
        try
        {
            while (!IsCanceled && current())
            {
                await stop();
                if (IsCanceled || !current() || !shouldStart()) return;
                // Revision is read after stop, so requests made during stop are covered by this
                // start. Example: revision 3 is read, a request during start makes it 4, the check
                // below fails and the loop stops and starts again.
                var requested = revision;
                starting = true;
                try
                {
                    await start();
                    if (requested == revision) return;
                }
                catch (OperationCanceledException) when (!IsCanceled && requested != revision && current()) { }
                finally { starting = false; }
            }
        }
        catch (Exception error)
        {
            if (!IsCanceled && current()) failed?.Invoke(error);
        }
        finally
        {
            IsRunning = false;
            completion.TrySetResult();
        }
    }
}
