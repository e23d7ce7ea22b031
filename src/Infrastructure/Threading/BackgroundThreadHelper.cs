/*
 * Starts background threads whose work runs inside a wrapper that logs exceptions, so a failure
 * ends only that thread rather than the process. Cancellations are logged as information and all
 * other exceptions as errors.
 */
using System;
using System.Threading;
using ZalreLia.Infrastructure.Logging;

namespace ZalreLia.Infrastructure.Threading
{
    internal static class BackgroundThreadHelper
    {
        public static Thread Start(ThreadStart start, string name = null)
        {
            if (start == null) throw new ArgumentNullException(nameof(start));
            // IsBackground is true, so these threads never keep the process alive at exit.
            Thread thread = new Thread(() => RunSafely(start, name)) { IsBackground = true };
            if (!string.IsNullOrWhiteSpace(name)) thread.Name = name;
            thread.Start();
            return thread;
        }

        public static Thread Start(ParameterizedThreadStart start, object state, string name = null)
        {
            if (start == null) throw new ArgumentNullException(nameof(start));
            // The state given to Thread.Start is passed through the wrapper unchanged to start.
            Thread thread = new Thread(threadState => RunSafely(() => start(threadState), name)) { IsBackground = true };
            if (!string.IsNullOrWhiteSpace(name)) thread.Name = name;
            thread.Start(state);
            return thread;
        }

        private static void RunSafely(ThreadStart start, string name)
        {
            try { start(); }
            catch (OperationCanceledException exception)
            {
                ClsLog.Info("Background thread canceled (" + GetThreadName(name) + "): " + exception.Message);
            }
            catch (Exception exception) { ClsLog.Error(exception); }
        }

        private static string GetThreadName(string name)
        {
            if (!string.IsNullOrWhiteSpace(name)) return name;
            // An unnamed thread is identified in the log by its managed thread id.
            return Thread.CurrentThread.ManagedThreadId.ToString();
        }
    }
}
