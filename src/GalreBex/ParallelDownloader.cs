/*
 * Schedules resource downloads and tracks their combined progress. PriorityTaskQueue holds two
 * TaskQueues sized by AppSettings.ParallelDownloadMax, and a priority task pauses the default
 * queue until that task finishes. ProgressNotifier flattens one or more downloadables into a list
 * of resources, sums their sizes and subscribes to those not yet completed. It then keeps a
 * running byte total and a count of unfinished resources as their events arrive. Its Task is built
 * on first access by calling DownloadResources on every resource, and Then chains notifiers so
 * each later group begins only after the previous one ends.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Timers;

using System.Threading;
using System.Threading.Tasks;

namespace GalreBex
{
    public static class PriorityTaskQueue
    {
        public static TaskQueue DefaultQueue { get; set; }
        public static TaskQueue PriorityQueue { get; set; }
        static PriorityTaskQueue()
        {
            DefaultQueue = new TaskQueue(AppSettings.ParallelDownloadMax, "Default");
            PriorityQueue = new TaskQueue(AppSettings.ParallelDownloadMax, "Priority");
        }
        /// <summary>
        /// Completed tasks are dropped. Queued tasks must still be unstarted, since TaskQueue
        /// starts only tasks in the Created state and skips the rest.
        /// </summary>
        public static void Enqueue(Task task, bool priority)
        {
            if (!task.IsCompleted)
            {
                if (priority)
                {
                    // Pausing first stops the default worker from taking more jobs. It resumes on
                    // its own once this task, and any other pausing task, has completed.
                    DefaultQueue.Pause(task);
                    PriorityQueue.Enqueue(task);
                }
                else
                {
                    DefaultQueue.Enqueue(task);
                }
            }
        }

        /// <summary>
        /// Stops both workers and drops their pending jobs; tasks already started keep running.
        /// </summary>
        public static void CancelAll()
        {
            DefaultQueue.CancelAll();
            PriorityQueue.CancelAll();
        }
    }
    public class ProgressNotifier : IDownloadable
    {
        public EventHandler<DownloadPercentageEventArgs> ProgressChanged;
        public EventHandler<DownloadStatusEventArgs> StatusChanged;
        object IncrementLock;
        public readonly List<Resource> FlattenedResources;

        public string Name;

        /// <summary>
        /// Reads 100% once every resource has ended, also when all failed (nothing left to divide by).
        /// </summary>
        public double DownloadPercentage { get { return IsCompleted ? 1 : (double)(TotalBitesDownloaded) / (double)TotalBiteSize; } }

        private bool PriorityDownload;
        private System.Timers.Timer AutoReporter;
        /// <summary>
        /// NumIncomplete counts resources not yet in a terminal status, so an empty notifier starts
        /// at 0 and is complete at once.
        /// </summary>
        public bool IsCompleted { get { return NumIncomplete == 0; } }
        int NumIncomplete = 0;
        Task _Task;

        /// <summary>
        /// Built once on first access, which starts every resource's download with this notifier's
        /// priority flag; later accesses return the same task. Start, GetAwaiter, DownloadResources
        /// and Then all go through here.
        /// </summary>
        Task Task { get{
                if (_Task == null)
                {
                    _Task = Task.WhenAll(from r in FlattenedResources
                                         select r.DownloadResources(PriorityDownload));
                }
                return _Task;
            } }

        HashSet<Resource> _FailedResources;
        public HashSet<Resource> FailedResources
        {
            get
            {
                if (_FailedResources == null)
                    _FailedResources = new HashSet<Resource>();

                return _FailedResources;
            }
        }

        /// <summary>
        /// With resources of 300 and 700 bytes and 200 bytes received, DownloadPercentage reads 200
        /// / 1000 = 0.2 until both resources end.
        /// </summary>
        public long TotalBiteSize { get; private set; }
        long _TotalBitesDownloaded;
        /// <summary>
        /// Every assignment raises ProgressChanged with the old and new totals, including
        /// assignments made during construction.
        /// </summary>
        long TotalBitesDownloaded { 
            get{
                return _TotalBitesDownloaded;
            } 
            set{
                var oldBites = _TotalBitesDownloaded;
                _TotalBitesDownloaded = value;
                ProgressChanged?.Invoke(this, new DownloadPercentageEventArgs(oldBites,value));
                }
        }
        /// <summary>
        /// Bytes still to fetch: with 1000 total and 200 received, this is 800.
        /// </summary>
        public long DownloadSize { get {
                return TotalBiteSize - TotalBitesDownloaded;
            } }

        public ProgressNotifier()
        {
            FlattenedResources = new List<Resource>();
            Initialize(false);
        }

        public ProgressNotifier(bool useHighPriority, IDownloadable topLevelItem)
        {
            FlattenedResources = TreeUtil.GetDownloadPriorityList(topLevelItem, 1);
            Initialize(useHighPriority);
        }

        public ProgressNotifier(bool useHighPriority, params IDownloadable[] reportableArray)
        {
            FlattenedResources = TreeUtil.GetDownloadPriorityList(reportableArray, 1);
            Initialize(useHighPriority);
        }

        public ProgressNotifier(bool useHighPriority, params IEnumerable<IDownloadable>[] reportableEnumerable)
        {
            FlattenedResources = TreeUtil.GetDownloadPriorityList((from e in reportableEnumerable from e2 in e select e2).Distinct(), 1);
            Initialize(useHighPriority);
        }

        public ProgressNotifier(bool useHighPriority, IEnumerable<IDownloadable> reportableEnumerable, params IDownloadable[] reportableArray)
        {
            FlattenedResources = TreeUtil.GetDownloadPriorityList(reportableEnumerable.Union(reportableArray), 1);
            Initialize(useHighPriority);
        }
        public ProgressNotifier(bool useHighPriority, IDownloadable reportableObject, params IEnumerable<IDownloadable>[] reportableEnumerableArray)
        {
            FlattenedResources = TreeUtil.GetDownloadPriorityList((from o in reportableEnumerableArray from o2 in o select o2)
                                                                  .Concat(reportableObject), 1);
            Initialize(useHighPriority);
        }

        /// <summary>
        /// Already-completed resources add their size and downloaded bytes, but get no handlers and
        /// do not count as incomplete.
        /// </summary>
        private void Initialize(bool useHighPriority)
        {
            IncrementLock = new Object();
            PriorityDownload = useHighPriority;
            if (FlattenedResources.Any())
            {
                foreach (Resource r in FlattenedResources)
                {
                    TotalBiteSize += r.bites;
                    TotalBitesDownloaded += r.TotalBitesDownloaded;

                    if (r.FileDownloadStatus != FileDownloadStatus.Completed)
                    {
                        ++NumIncomplete;
                        r.ProgressChanged += OnProgressChanged;
                        r.StatusChanged += OnStatusChanged;
                    }

                }
            }
            else
            {
                // With nothing to download, both totals are 1, so any division is 1 / 1 rather
                // than 0 / 0.
                TotalBiteSize = 1;
                TotalBitesDownloaded = 1;
            }
            if (PriorityDownload)
            {
                double requiredThreshold;
                foreach (Resource r in FlattenedResources)
                {
                    // The cap is total size divided by this resource's size: with 1000 total bytes
                    // and a 250-byte resource it is 4, and only a higher threshold is lowered. A
                    // zero-byte resource gives infinity (or NaN when the total is also 0), so its
                    // threshold stays as it is.
                    requiredThreshold = ((1d / r.bites) * this.TotalBiteSize);
                    if (r.EventThreshold > requiredThreshold)
                        r.EventThreshold = requiredThreshold;
                }
            }
        }

        /// <summary>
        /// Automatically report %Downloaded at a set interval.
        /// </summary>
        public void EnableAutoReport(string reportName, int milliseconds = 1000)
        {
            Name = reportName;
            // The timer is created once per notifier. A notifier that is already complete instead
            // runs Report once on the thread pool.
            if (!IsCompleted)
            {
                if (AutoReporter == null)
                {
                    AutoReporter = new System.Timers.Timer
                    {
                        Interval = milliseconds,
                        AutoReset = true
                    };
                    AutoReporter.Elapsed += Report;
                    AutoReporter.Start();
                }
            } else
                Task.Run(() => Report());
        }

        /// <summary>
        /// The only effect here is detaching from the timer once the notifier has completed with a
        /// percentage above zero.
        /// </summary>
        public void Report(object sender = null, ElapsedEventArgs args = null)
        {
            if (DownloadPercentage > 0)
            {
                if (IsCompleted && AutoReporter != null)
                {
                    AutoReporter.Elapsed -= Report;
                }
            }
        }

        void OnStatusChanged(object sender, DownloadStatusEventArgs e)
        {
            var r = (Resource)sender;
            // Each of these four statuses is terminal. The counter drops once and both handlers
            // are removed, so a resource is not counted twice through this subscription.
            if (r.FileDownloadStatus == FileDownloadStatus.Completed 
                || r.FileDownloadStatus == FileDownloadStatus.Failed 
                || r.FileDownloadStatus == FileDownloadStatus.Forbidden 
                || r.FileDownloadStatus == FileDownloadStatus.Cancelled)
            {
                Interlocked.Decrement(ref NumIncomplete);
                r.StatusChanged -= OnStatusChanged;
                r.ProgressChanged -= OnProgressChanged;

                // A resource that ends without completing leaves the totals. With 300- and
                // 700-byte resources, if the 700 fails after 100 bytes, the total becomes 300 and
                // those 100 bytes are subtracted, so the percentage covers only what can still
                // finish.
                if (r.FileDownloadStatus != FileDownloadStatus.Completed)
                {
                    lock (IncrementLock) TotalBiteSize -= r.bites;
                    IncrementTotalDownloaded(0 - r.TotalBitesDownloaded);
                    FailedResources.Add(r);
                }
            }

            // Lets the last terminal event detach the auto-reporter without waiting for the next
            // timer tick.
            if (IsCompleted && AutoReporter != null)
                Report();
        }
        void OnProgressChanged(object sender, DownloadPercentageEventArgs e)
        {
            // Adds the event's NewBites to the running total under IncrementLock, so updates from
            // concurrent resources are applied one at a time.
            IncrementTotalDownloaded(e.NewBites);
        }

        private void IncrementTotalDownloaded(long newBites)
        {
            lock (IncrementLock)
            {
                TotalBitesDownloaded += newBites;
            }
        }

        /// <summary>
        /// Starts the task and returns <see cref="Task"/> that when executed will start the provided Tasks in order. 
        /// <para><b>WARNING:</b> If you need progress reports for a resource, call that Resource's <see cref="Resource.DownloadResources"/> method first</para>
        /// </summary>
        public Task Then(params ProgressNotifier[] ordereredNotifiers)
        { 
            // Continuations run whether the previous task succeeded, failed or was cancelled, so
            // one failed group does not stop later ones. Because Task is lazy, a later notifier's
            // downloads start only when its turn comes, unless its Task was accessed earlier.
            Task result = Task;

            foreach (ProgressNotifier nextNotifier in ordereredNotifiers)
            {
                // Each continuation returns the next notifier's Task, unwrapped, so the result
                // finishes when its downloads finish.
                result = result.ContinueWith(task => nextNotifier.Task).Unwrap();
            }
            return result;
        }
        public Task Start()
        {
            return Task;
        }

        public TaskAwaiter GetAwaiter()
        {
            // Lets callers await a notifier directly.
            return Task.GetAwaiter();
        }
        public Task DownloadResources(bool realTime = false)
        {
           // Same as Start, whatever realTime is.
           return Start();
        }

        public IEnumerable<IDownloadable> GetDownloadables()
        {
            return FlattenedResources;
        }

        public string GenerateErrorDetail()
        {
            // Returns an empty string when nothing has failed; otherwise one block per failed
            // resource, listing its errors.
            string error = "";
            if (FailedResources.Any())
            {
                error += "The following required resources failed to download:\n\n";
                foreach (var r in FailedResources)
                {
                    error += $"ID: {r.ID}\nUUID: {r.resourceUUID}\nFileName: {r.fileName}\nErrors:\n{r.ErrorMessages}\n\n";
                }
                error += "\nThese may need further investigation!";
            }
            return error;
        }
    }
}
