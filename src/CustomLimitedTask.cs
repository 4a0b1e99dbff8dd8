/*
 * Runs queued upload jobs on a limited number of worker threads and moves each job through its
 * status changes. TaskExcute queues a job, and SetTaskCount starts enough workers to reach the set
 * count. Each worker takes jobs from the queue until it finds it empty, then exits, and the last
 * worker to exit raises TaskEndEvent. A dictionary guarded by lockObj maps running jobs to their
 * cancellation sources, which CancelTask uses to stop a run. Workers quit on an empty queue, so
 * jobs must be queued before SetTaskCount starts workers.
 */
using MCore.ExcuteStatus;
using MCore.Model;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace MMutliThread
{
    public class CustomLimitedTask<T>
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

        /// <summary>
        /// 任务结束事件
        /// </summary>
        private Event.TaskEnd OnTaskEnd;

        /// <summary>
        /// Target worker count; lowering it starts nothing and stops no running worker.
        /// </summary>
        private int maxThread;
        /// <summary>
        /// Live worker count, changed only through Interlocked; reaching zero means the queue has
        /// drained.
        /// </summary>
        private int currentProcessThread;

        //锁对象
        object lockObj = new object();
        private Dictionary<T, System.Threading.CancellationTokenSource> cancelTokens = new Dictionary<T, System.Threading.CancellationTokenSource>();


        private ConcurrentQueue<T> tParams = new ConcurrentQueue<T>();
        private IMultiThreadExcute<T> multiThreadExcute;

        public CustomLimitedTask(IMultiThreadExcute<T> multiThread)
        {
            multiThreadExcute = multiThread;
        }

        public void SetTaskCount(int multiThread)
        {
            this.maxThread = multiThread;
            
            if (currentProcessThread < maxThread)
            {
                // Example: a target of 4 with 1 live worker gives 3, so three threads start and
                // the counter becomes 4 before any of them runs.
                int count = maxThread - currentProcessThread;
                if (count <= 0)
                    return;

                System.Threading.Interlocked.Add(ref currentProcessThread, count);
                for (int i = 0; i < count; i++)
                {
                    System.Threading.Thread th = new System.Threading.Thread(ExcuteTask);
                    th.Start();
                }
            }
        }
        private async void ExcuteTask()
        {
            while (true)
            {
                tParams.TryDequeue(out T t);
                // TryDequeue leaves t null when the queue is empty, which ends this worker.
                if (t == null)
                {
                    // Only the worker that brings the count to zero raises the end event, so it
                    // fires once for each drain.
                    if (System.Threading.Interlocked.Decrement(ref currentProcessThread) == 0)
                    {
                        if (OnTaskEnd != null)
                        {
                            OnTaskEnd(this, new Event.TaskEndEventArgs());
                        }
                        Console.WriteLine("excute all task complate!  date:" + DateTime.Now.ToString());
                    }
                    break;
                }

                //检测状态能否执行
                var excuteStatus = t.Status.GetExcuteStatus();

                // A job cancelled while it waited is not run; it is marked cancelled and then
                // complete.
                if (excuteStatus is CancelingStatus)
                {
                    CancelStatus cancel = new CancelStatus();
                    t.Status.SetExcuteStatus(cancel);
                    t.Status.Begin();
                }
                else
                {
                    //上执行状态
                    System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
                    lock (lockObj)
                    {
                        // A job queued again gets the token of its latest run.
                        this.cancelTokens[t] = cts;
                    }

                    var runStatus = new RunStatus();
                    t.Status.SetExcuteStatus(runStatus);
                    t.Status.Begin();

                    try
                    {
                        // The executor gets the source itself, so CancelTask's Cancel call reaches
                        // the running work.
                        await multiThreadExcute.Excute(t, cts);
                    }
                    catch (Exception)
                    {
                        // The exception is recorded as a failure status, which the check below
                        // turns into a failed and then complete job.
                        t.Status.SetExcuteStatus(new FailStatus());
                    }
                    lock (lockObj)
                    {
                        // Drops the token once its run ended, unless a later run replaced it.
                        if (this.cancelTokens.TryGetValue(t, out var last) && last == cts)
                        {
                            this.cancelTokens.Remove(t);
                        }
                    }

                    // A job that threw or did not reach a ratio of exactly 1 is marked failed, then
                    // complete.
                    if (t.Status.GetExcuteStatus() is FailStatus || t.UploadRatio != 1)
                    {
                        var failStatus = new FailStatus();
                        t.Status.SetExcuteStatus(failStatus);
                        t.Status.Begin();
                    }
                }

                // Each dequeued job, whether cancelled, failed or finished, ends in the complete
                // status.
                var complateStatus = new CompleteStatus();
                t.Status.SetExcuteStatus(complateStatus);
                t.Status.Begin();

                t = null;
            }
        }

        public void TaskExcute(T t)
        {
            // Contains scans the waiting queue, so a waiting job is not queued twice, but a job
            // already taken out can be queued again.
            if (!tParams.Contains(t))
            {
                this.tParams.Enqueue(t);
            }
        }
        /// <summary>
        /// 取消任务
        /// </summary>
        /// <param name="t"></param>
        public void CancelTask(T t)
        {
            lock (lockObj)
            {
                var cancelStatus = new CancelingStatus();
                t.Status.SetExcuteStatus(cancelStatus);
                t.Status.Begin();

                // A job still in the dictionary is mid-run, so its token is cancelled and dropped;
                // a job not yet dequeued is stopped by the cancelling status instead.
                var job = this.cancelTokens.Keys.FirstOrDefault(x => x.Status.Id == t.Status.Id);
                if (job != null)
                {
                    this.cancelTokens[t].Cancel();
                    this.cancelTokens.Remove(t);
                }
            }
        }
    }
}
