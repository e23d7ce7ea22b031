/*
 * Runs audio work on named background threads at above-normal priority and waits for them with a
 * timeout. Start wraps the delegate so a cancellation is logged as info and any other exception as
 * an error, and neither escapes the thread.
 */
using System.Threading;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Audio.Capture;

internal static class AudioThreadRunner
{
    public static Thread Start(string name, ThreadStart start)
    {
        if (start == null)
        {
            throw new ArgumentNullException("start");
        }
        Thread thread = new Thread(() =>
        {
            try
            {
                start();
            }
            catch (OperationCanceledException ex)
            {
                ClsLog.Info("Audio thread canceled (" + name + "): " + ex.Message);
            }
            catch (Exception ex2)
            {
                ClsLog.Error(ex2);
            }
        })
        {
            IsBackground = true,
            Name = name,
            Priority = ThreadPriority.AboveNormal
        };
        thread.Start();
        return thread;
    }

    /// <summary>
    /// Returns true when there is no thread, the thread has ended, or Join finishes in time. A
    /// thread waiting on itself could only time out, so that case returns false at once. False also
    /// comes back after onError sees an exception thrown by Join.
    /// </summary>
    public static bool Wait(Thread thread, int timeoutMs, Action<Exception> onError)
    {
        if (thread == null)
        {
            return true;
        }

        try
        {
            if (thread == Thread.CurrentThread)
            {
                return false;
            }

            return !thread.IsAlive || thread.Join(timeoutMs);
        }
        catch (Exception exception)
        {
            onError?.Invoke(exception);
            return false;
        }
    }
}
