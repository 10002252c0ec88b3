using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace DNAParse
{
    /// <summary>
    /// One queue of scheduled gathers per site.
    /// </summary>
    public static class DGCQueueing
    {
        public static DGCFactory AFactory { get; set; }
        public static DGCFactory MFactory { get; set; }
        public static DGCFactory TFactory { get; set; }
        public static DGCFactory FFactory { get; set; }
        public static DGCFactory GFactory { get; set; }
    }

    /// <summary>
    /// Runs at most maxQueue gathers at a time; the others wait their turn in StartNew.
    /// </summary>
    public class DGCFactory
    {
        private readonly SemaphoreSlim slots;
        private readonly ConcurrentQueue<DGCQueueItem> descriptions = new ConcurrentQueue<DGCQueueItem>();

        public DGCFactory(int maxQueue)
        {
            slots = new SemaphoreSlim(maxQueue, maxQueue);
        }

        public void PushDescription(DGCQueueItem item)
        {
            descriptions.Enqueue(item);
        }

        public void PopDescription()
        {
            descriptions.TryDequeue(out _);
        }

        /// <summary>
        /// Completes when work has run to its end.
        /// </summary>
        public async Task StartNew(Func<Task> work)
        {
            await slots.WaitAsync();
            try
            {
                await Task.Run(work);
            }
            finally
            {
                slots.Release();
            }
        }
    }

    public class DGCQueueItem
    {
        public int GatherHistoryID { get; set; }
    }
}
