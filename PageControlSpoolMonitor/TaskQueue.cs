using System;
using System.Threading.Tasks;

namespace PageControlSpoolMonitor
{
    /// <summary>
    /// Runs the queued actions one after another, in the order queued, on a background worker.
    /// </summary>
    public static class TaskQueue
    {
        private static readonly object queueLock = new object();
        private static Task last = Task.CompletedTask;

        public static void Queue(Action action)
        {
            lock (queueLock)
            {
                last = last.ContinueWith(_ => action(), TaskScheduler.Default);
            }
        }
    }
}
