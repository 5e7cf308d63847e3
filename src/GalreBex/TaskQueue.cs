/*
 * Runs queued, unstarted tasks with at most MaxConcurrency started tasks outstanding at once.
 * Enqueue adds a job, signals any idle worker, and starts a worker loop if none is running and no
 * pause is in effect. The loop takes a semaphore slot, starts the next job and frees the slot when
 * that job ends. When the queue empties, it waits up to KeepAliveTime for more work before
 * exiting. Pause cancels the current worker and can hold the queue until given tasks complete,
 * then restarts it; CancelAll also empties the pending jobs.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalreBex
{


    public class TaskQueue
    {
        const int KeepAliveTime = 500;

        public HashSet<Task> PauseTasks = new HashSet<Task>();
        SemaphoreSlim Semaphore;
        public ConcurrentQueue<Task> JobQueue;

        /// <summary>
        /// Static, so shared by every queue: a task equal to the one most recently started by any
        /// queue is skipped.
        /// </summary>
        static Task CurrentTask;
        private object PauseTasksAccessLock = new object();
        public bool Paused { get
            {
                
                bool pauseNeeded = false;
                lock (PauseTasksAccessLock)
                {
                    pauseNeeded = PauseTasks.Any();
                }
                return pauseNeeded;
            } }

        public bool Running { get { return QueueWorker != null && !QueueWorker.IsCompleted; } }

        public string Name { get; private set; }

        public int JobCount
        {
            get
            {
                return JobQueue.Count;
            }
        }

        public int MaxConcurrency = 1;

        public Task QueueWorker { get; set; }

        CancellationTokenSource _WorkerCanceller;
        CancellationTokenSource WorkerCanceller
        {
            get
            {
                try
                {
                    if (_WorkerCanceller == null)
                        _WorkerCanceller = new CancellationTokenSource();
                }
                catch (Exception)
                {
                    _WorkerCanceller = new CancellationTokenSource();
                }
                return _WorkerCanceller;
            }
            set
            {
                _WorkerCanceller = value;
            }
        }

        TaskCompletionSource<bool> _NewTasks;
        /// <summary>
        /// A completed signal is replaced on read, so each idle wait gets a fresh one; Enqueue
        /// completes the current one through the field.
        /// </summary>
        Task NewTasks
        {
            get
            {

                if (_NewTasks == null || _NewTasks.Task.IsCompleted)
                    _NewTasks = new TaskCompletionSource<bool>();

                return _NewTasks.Task;
            }
        }

        public TaskQueue(int maxParallelTasks, string name = "")
        {
            Name = name;
            MaxConcurrency = maxParallelTasks;
            Semaphore = new SemaphoreSlim(MaxConcurrency);
            JobQueue = new ConcurrentQueue<Task>();
            _NewTasks = new TaskCompletionSource<bool>();
            PauseTasks = new HashSet<Task>();
        }

        async Task CreateQueueWorker()
        {
            try
            {
                // Captured once, so a later Pause that replaces WorkerCanceller still cancels this
                // loop's own source.
                CancellationTokenSource canceller = WorkerCanceller;

                while (JobQueue.Any())
                {
                    await Semaphore.WaitAsync(canceller.Token);

                    // Tasks already started or finished elsewhere are skipped, and their slot is
                    // returned at once.
                    if (JobQueue.TryDequeue(out Task task) && task != CurrentTask && task.Status == TaskStatus.Created)
                    {
                        CurrentTask = task;
                        task.Start();

                        task.ContinueWith(
                            t =>
                            {
                                Semaphore.Release();
                            });
                    }
                    else
                        Semaphore.Release();

                    // If a job arrives within 500 ms, the signal wins and the while test finds it.
                    // Otherwise the queue is still empty and the loop ends, so a later Enqueue
                    // must start a new worker.
                    if (!JobQueue.Any())
                    {
                        using (var cts = new CancellationTokenSource())
                        {
                            // Wait for timeout or new task.
                            Task newTaskSignal = NewTasks;
                            Task delay = Task.Delay(KeepAliveTime, cts.Token);
                            Task result = await Task.WhenAny(delay, newTaskSignal);
                            if (result == delay)
                            {
                                Logger.Information(Name + " TaskQueue Worker has Completed!");
                            }

                            cts.Cancel(); // Tell the unfinished task to cancel, since there is no work to do.
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // WaitAsync throws here after Pause cancels the token. Jobs already started keep
                // running and hold their slots until they end.
                Logger.Information(Name + " TaskQueue Worker has been stopped! -> ID: " + GetHashCode());
            }
            catch (Exception e)
            {
                Logger.Error(e, Name + " TaskQueue.StartQueueWorker() -> Worker thread has errored!!!");
            }
        }

        public void Enqueue(Task task)
        {
            // The job is queued before the signal so a waking worker sees it. While the queue is
            // paused, the job waits until the pause ends.
            JobQueue.Enqueue(task);

            _NewTasks.TrySetResult(true);

            TryStart();
        }

        public void Pause(Task continueAfter = null)
        {
            if (Running && JobQueue.Any())
            {
                // Only a running worker with pending jobs is cancelled. Clearing both fields lets
                // TryStart create a fresh worker and token later.
                WorkerCanceller.Cancel();
                WorkerCanceller = null;
                QueueWorker = null;

            }
            if (continueAfter != null)
            {
                lock (PauseTasksAccessLock)
                {
                    PauseTasks.Add(continueAfter);
                }
                // The continuation removes the task and restarts the queue once no other pausing
                // task remains.
                continueAfter.ContinueWith(FinishPauseTask);
            }
        }

        private void FinishPauseTask(Task task)
        {
            lock (PauseTasksAccessLock)
            {
                PauseTasks.Remove(task);
            }
            if (!Paused)
            {
                TryStart();
            }
        }

        /// <summary>
        /// Returns false, starting nothing, when the queue is paused or a worker is already
        /// running.
        /// </summary>
        public bool TryStart()
        {
            if (!Paused && !Running)
            {
                QueueWorker = CreateQueueWorker();
                return true;
            }
            else
                return false;
        }

        public void CancelAll()
        {
            Pause();

            // Jobs still queued are dropped without being started; jobs already started are
            // unaffected.
            JobQueue.Clear();
        }
    }
}
