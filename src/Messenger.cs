/*
 * App-wide message registry of the trial registration window: a window registers the action to
 * run when a layout message such as CLOSE_DIALOG is sent to it. Handlers are kept per message and
 * payload type.
 */
namespace ZalreLia;

internal sealed class Messenger
{
    public static Messenger Instance { get; } = new();

    private readonly Dictionary<LayoutMessages, List<Delegate>> handlers = new();

    public enum LayoutMessages
    {
        CLOSE_DIALOG
    }

    public void Register<T>(LayoutMessages message, Action<T> handler)
    {
        lock (handlers)
        {
            if (!handlers.TryGetValue(message, out var list))
            {
                handlers[message] = list = new List<Delegate>();
            }
            list.Add(handler);
        }
    }
}
