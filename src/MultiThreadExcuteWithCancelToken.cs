using MCore.ExcuteStatus;
using MCore.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MMutliThread
{
    /// <summary>
    /// Runs each job as a task on a scheduler with a concurrency limit set by SetTaskCount.
    /// </summary>
    public class MultiThreadExcuteWithCancelToken<T>
        where T : UploadParam
    {
        /// <summary>
        /// 任务结束事件
        /// </summary>
        public event Event.TaskEnd TaskEndEvent
        {
            add
            {
                OnTaskEnd += value;
            }
            remove
            {
                OnTaskEnd -= value;
            }
        }
        private Event.TaskEnd OnTaskEnd;

        private Dictionary<T, System.Threading.CancellationTokenSource> cancelTokens = new Dictionary<T, System.Threading.CancellationTokenSource>();
        private TaskFactory taskFactory;

        private LimitedConcurrencyLevelTaskScheduler lcts = null;
        private ConcurrentQueue<T> tParams = new ConcurrentQueue<T>();
        private IMultiThreadExcute<T> multiThreadExcute;

        public MultiThreadExcuteWithCancelToken(IMultiThreadExcute<T> multiThread)
        {
            multiThreadExcute = multiThread;
        }
        /// <summary>
        /// SetTaskCount must be called first; taskFactory is null until then.
        /// </summary>
        public async void TaskExcute(T t)
        {
            if (!tParams.Contains(t))
            {
                this.tParams.Enqueue(t);
            }
            System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
            // The token is registered before the job starts, so a cancel right after enqueue
            // finds it; a job queued again gets the token of its latest run.
            lock (this.cancelTokens)
            {
                this.cancelTokens[t] = cts;
            }
            // The job runs on the thread pool while its scheduler slot waits for it, so at most
            // the set number of jobs run at once.
            await this.taskFactory.StartNew(() => Task.Run(() => ExcuteTask(t, cts)).Wait());
        }

        private async Task ExcuteTask(T t, System.Threading.CancellationTokenSource cts)
        {
            try
            {
                await multiThreadExcute.Excute(t, cts);
            }
            catch (Exception)
            {
                t.Status.SetExcuteStatus(new FailStatus());
                t.Status.Begin();
            }

            var completeStatus = new CompleteStatus();
            lock (this.cancelTokens)
            {
                t.Status.SetExcuteStatus(completeStatus);
            }
            t.Status.Begin();
            // The end event fires when no queued job is incomplete; jobs are never removed from
            // the queue, so it counts all jobs ever added.
            if (tParams.FirstOrDefault(x => !x.Status.IsComplate) == null)
            {
                if (OnTaskEnd != null)
                {
                    OnTaskEnd(this, new Event.TaskEndEventArgs());
                }
                Console.WriteLine("excute all task complate!  date:" + DateTime.Now.ToString());
            }
        }

        /// <summary>
        /// 取消任务
        /// </summary>
        /// <param name="t"></param>
        public void CancelTask(T t)
        {
            lock (this.cancelTokens)
            {
                if (this.cancelTokens.Keys.FirstOrDefault(x => x.Status.Id == t.Status.Id) != null)
                {
                    this.cancelTokens[t].Cancel();
                }

                // A queued job is marked as cancelling unless it has finished; the lock keeps it
                // from finishing in between.
                if (tParams.FirstOrDefault(x => x.Status.Id == t.Status.Id) != null && !t.Status.IsComplate)
                {
                    CancelingStatus cancelingStatus = new CancelingStatus();
                    t.Status.SetExcuteStatus(cancelingStatus);
                    t.Status.Begin();
                }
            }
        }

        public void SetTaskCount(int multiThread)
        {
            // A new scheduler applies only to jobs started after this call.
            lcts = new LimitedConcurrencyLevelTaskScheduler(multiThread);
            this.taskFactory = new System.Threading.Tasks.TaskFactory(lcts);
        }
    }
}
