// Stand-in for LimitedConcurrencyLevelTaskScheduler, the sample class of Microsoft's Parallel
// Extensions Extras, which no package registry here serves: a TaskScheduler that runs its queued
// tasks on the thread pool, never more than a given number at the same time.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MMutliThread
{
    /// <summary>
    /// Runs queued tasks on the thread pool, at most maxConcurrency at once.
    /// </summary>
    public class LimitedConcurrencyLevelTaskScheduler : TaskScheduler
    {
        private readonly Queue<Task> queued = new Queue<Task>();
        private readonly int maxConcurrency;
        private int workers;

        public LimitedConcurrencyLevelTaskScheduler(int maxConcurrency)
        {
            this.maxConcurrency = maxConcurrency;
        }

        public override int MaximumConcurrencyLevel
        {
            get
            {
                return this.maxConcurrency;
            }
        }

        protected override void QueueTask(Task task)
        {
            lock (this.queued)
            {
                this.queued.Enqueue(task);
                if (this.workers < this.maxConcurrency)
                {
                    this.workers++;
                    System.Threading.ThreadPool.UnsafeQueueUserWorkItem(state => this.Drain(), null);
                }
            }
        }

        /// <summary>
        /// One worker: runs queued tasks until none is left.
        /// </summary>
        private void Drain()
        {
            while (true)
            {
                Task task;
                lock (this.queued)
                {
                    if (this.queued.Count == 0)
                    {
                        this.workers--;
                        return;
                    }
                    task = this.queued.Dequeue();
                }
                this.TryExecuteTask(task);
            }
        }

        /// <summary>
        /// Never inlines, so no task runs outside the workers' limit.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
        {
            return false;
        }

        protected override IEnumerable<Task> GetScheduledTasks()
        {
            lock (this.queued)
            {
                return this.queued.ToArray();
            }
        }
    }
}
