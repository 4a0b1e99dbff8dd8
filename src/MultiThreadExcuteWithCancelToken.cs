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
            // The lambda is async, so StartNew completes at the job's first await, not when the
            // job finishes.
            await this.taskFactory.StartNew(new Action(async () => await ExcuteTask(t, cts)), cts.Token);
            // The token is registered only after the task is started, so a cancel right after
            // enqueue may find no token.
            if (!cancelTokens.ContainsKey(t))
            {
                this.cancelTokens.Add(t, cts);
            }
        }

        private async Task ExcuteTask(T t, System.Threading.CancellationTokenSource cts)
        {
            await multiThreadExcute.Excute(t, cts);

            var completeStatus = new CompleteStatus();
            t.Status.SetExcuteStatus(completeStatus);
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
            if (this.cancelTokens.Keys.FirstOrDefault(x => x.Status.Id == t.Status.Id) != null)
            {
                this.cancelTokens[t].Cancel();
            }

            // Any job ever queued is marked as cancelling, even if it has already finished.
            if (tParams.FirstOrDefault(x => x.Status.Id == t.Status.Id) != null)
            {
                CancelingStatus notBeginUpload = new CancelingStatus();
                t.Status.SetExcuteStatus(notBeginUpload);
                t.Status.Begin();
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
