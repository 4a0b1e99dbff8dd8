/*
 * xUnit tests for CustomLimitedTask and MultiThreadExcuteWithCancelToken, driven by Executor, a
 * fake job body that records each job with its token, tracks how many calls run at once, and can
 * delay or throw. Each test uses its class's fields: a fresh Executor, five jobs, and an end event
 * and counter wired to TaskEndEvent. Status sequences are read back from the console lines that
 * UploadStatus.Begin writes, so the tests that check them redirect the console first.
 * Custom-runner tests queue jobs before calling SetTaskCount, while token-runner tests set the
 * count first.
 */
using MCore.ExcuteStatus;
using MCore.Model;
using MMutliThread;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

// Tests read the console lines that each status writes, so they don't run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MMutliThread.Tests
{
    /// <summary>
    /// Records each job it gets with its token source, awaits up to AwaitMs unless cancelled, then
    /// sets the job's ratio; throws for the job Throws.
    /// </summary>
    public class Executor : IMultiThreadExcute<UploadParam>
    {
        public double Ratio = 1;
        public int AwaitMs;
        public UploadParam Throws;
        public int Running;
        public int MaxRunning;
        /// <summary>
        /// A concurrent queue, because Excute runs on several threads at once.
        /// </summary>
        public ConcurrentQueue<(UploadParam Job, System.Threading.CancellationTokenSource Token)> Got = new ConcurrentQueue<(UploadParam, System.Threading.CancellationTokenSource)>();

        public async Task Excute(UploadParam t, System.Threading.CancellationTokenSource cancelToken)
        {
            // Running and MaxRunning change under one lock, so MaxRunning is the peak number of
            // overlapping calls; the token runner test expects exactly 2.
            lock (this)
            {
                this.Got.Enqueue((t, cancelToken));
                this.MaxRunning = Math.Max(this.MaxRunning, ++this.Running);
            }
            if (this.AwaitMs > 0)
            {
                // WhenAny completes when the delay does, even if the delay is cancelled, so a
                // cancelled token ends the wait early without throwing.
                await Task.WhenAny(Task.Delay(this.AwaitMs, cancelToken.Token));
            }
            lock (this)
            {
                this.Running--;
            }
            // The ratio is set before the throw, so a throwing job still carries a ratio.
            t.UploadRatio = this.Ratio;
            if (t == this.Throws)
            {
                throw new InvalidOperationException();
            }
        }
    }

    public class RunnerTests
    {
        private readonly Executor executor = new Executor();
        private readonly UploadParam[] jobs = Enumerable.Range(0, 5).Select(i => new UploadParam()).ToArray();
        private readonly System.Threading.ManualResetEventSlim ended = new System.Threading.ManualResetEventSlim();
        private int endCount;

        /// <summary>
        /// Counts every raise so a test can check that the event came once; Set releases Wait.
        /// </summary>
        private void OnEnd(object obj, Event.TaskEndEventArgs args)
        {
            System.Threading.Interlocked.Increment(ref this.endCount);
            this.ended.Set();
        }

        /// <summary>
        /// The status names that the console lines tell for a job, in order.
        /// </summary>
        private static string[] Statuses(StringWriter console, UploadParam job)
        {
            // A line reads like "task <Id> CompleteStatus  date:...", so splitting on spaces puts
            // the status name at index 2.
            return console.ToString().Split('\n').Where(l => l.Contains(job.Status.Id.ToString())).Select(l => l.Split(' ')[2]).ToArray();
        }

        private StringWriter CaptureConsole()
        {
            StringWriter console = new StringWriter();
            // From here every Console.WriteLine in the process, worker threads included, goes into
            // this writer.
            Console.SetOut(console);
            return console;
        }

        [Fact]
        public void CustomLimitedTask_RunsEveryJobAndEndsOnce()
        {
            // Rounds on fresh runners: a worker outruns SetTaskCount only once the code is warm.
            for (int round = 0; round < 10; round++)
            {
                // A new instance per round gives fresh jobs, a fresh executor, and a fresh event
                // and counter.
                RunnerTests test = new RunnerTests();
                var runner = new CustomLimitedTask<UploadParam>(test.executor);
                runner.TaskEndEvent += test.OnEnd;
                Array.ForEach(test.jobs, runner.TaskExcute);
                runner.SetTaskCount(2);

                Assert.True(test.ended.Wait(5000));
                // Gives a late second TaskEndEvent time to be counted before endCount is checked.
                System.Threading.Thread.Sleep(50);
                Assert.Equal(1, test.endCount);
                // Both sides are ordered by Id, so this checks that each job was run exactly once,
                // in any order.
                Assert.Equal(test.jobs.OrderBy(j => j.Status.Id), test.executor.Got.Select(g => g.Job).OrderBy(j => j.Status.Id));
                Assert.All(test.jobs, j => Assert.IsType<CompleteStatus>(j.Status.GetExcuteStatus()));
            }
        }

        [Fact]
        public void CustomLimitedTask_CancelQueuedJob_IsNotRun()
        {
            StringWriter console = this.CaptureConsole();
            var runner = new CustomLimitedTask<UploadParam>(this.executor);
            runner.TaskEndEvent += this.OnEnd;
            Array.ForEach(this.jobs, runner.TaskExcute);
            // The job is cancelled before any worker exists; the expected sequence shows that a
            // cancelled job still ends in CompleteStatus.
            runner.CancelTask(this.jobs[1]);
            runner.SetTaskCount(2);

            Assert.True(this.ended.Wait(5000));
            Assert.DoesNotContain(this.executor.Got, g => g.Job == this.jobs[1]);
            Assert.Equal(new[] { "CancelingStatus", "CancelStatus", "CompleteStatus" }, Statuses(console, this.jobs[1]));

            // A finished job queued again: CancelTask cancels the token of the new run.
            this.executor.AwaitMs = 10000;
            runner.TaskExcute(this.jobs[0]);
            runner.SetTaskCount(1);
            // Five runs: the four jobs not cancelled in the first batch plus this rerun, which now
            // awaits its 10 second delay.
            Assert.True(System.Threading.SpinWait.SpinUntil(() => this.executor.Got.Count == 5, 5000));
            runner.CancelTask(this.jobs[0]);
            // Got.Last() is the rerun's token, not the one from the first run.
            Assert.True(this.executor.Got.Last().Token.IsCancellationRequested);
        }

        [Fact]
        public void CustomLimitedTask_JobQueuedTwiceBelowRatio_RunsOnceAndFails()
        {
            StringWriter console = this.CaptureConsole();
            // A ratio of 0.5, below 1, is expected to count as a failed run, giving RunStatus,
            // FailStatus, CompleteStatus.
            this.executor.Ratio = 0.5;
            var runner = new CustomLimitedTask<UploadParam>(this.executor);
            runner.TaskEndEvent += this.OnEnd;
            runner.TaskExcute(this.jobs[0]);
            runner.TaskExcute(this.jobs[0]);
            runner.SetTaskCount(1);

            Assert.True(this.ended.Wait(5000));
            // The second TaskExcute of the same job adds no run.
            Assert.Single(this.executor.Got);
            Assert.Equal(new[] { "RunStatus", "FailStatus", "CompleteStatus" }, Statuses(console, this.jobs[0]));
        }

        [Fact]
        public void CustomLimitedTask_JobThrows_IsMarkedFailedAndEnds()
        {
            StringWriter console = this.CaptureConsole();
            this.executor.Throws = this.jobs[0];
            var runner = new CustomLimitedTask<UploadParam>(this.executor);
            runner.TaskEndEvent += this.OnEnd;
            runner.TaskExcute(this.jobs[0]);
            runner.SetTaskCount(1);

            Assert.True(this.ended.Wait(5000));
            // A thrown exception is expected to give the same sequence as a ratio below 1.
            Assert.Equal(new[] { "RunStatus", "FailStatus", "CompleteStatus" }, Statuses(console, this.jobs[0]));
        }

        [Fact]
        public void MultiThreadExcuteWithCancelToken_RunsEveryJobAtMostTwoAtOnce()
        {
            // Enough pool threads that a scheduler without a limit would run more than two.
            System.Threading.ThreadPool.SetMinThreads(8, 8);
            // The 100 ms delay keeps jobs overlapping so MaxRunning can reach the limit; jobs[2]
            // throws, yet it must still end complete.
            this.executor.AwaitMs = 100;
            this.executor.Throws = this.jobs[2];
            var runner = new MultiThreadExcuteWithCancelToken<UploadParam>(this.executor);
            runner.TaskEndEvent += this.OnEnd;
            runner.SetTaskCount(2);
            Array.ForEach(this.jobs, runner.TaskExcute);

            Assert.True(this.ended.Wait(10000));
            Assert.Equal(5, this.executor.Got.Count);
            Assert.Equal(2, this.executor.MaxRunning);
            Assert.All(this.jobs, j => Assert.True(j.Status.IsComplate));
        }

        [Fact]
        public void MultiThreadExcuteWithCancelToken_CancelRightAfterQueueing_CancelsItsToken()
        {
            this.executor.AwaitMs = 10000;
            var runner = new MultiThreadExcuteWithCancelToken<UploadParam>(this.executor);
            runner.TaskEndEvent += this.OnEnd;
            runner.SetTaskCount(2);
            runner.TaskExcute(this.jobs[0]);
            // Cancelled at once: the executor's 10 second wait ends early through the token, so
            // the end event comes well within 5 seconds.
            runner.CancelTask(this.jobs[0]);

            Assert.True(this.ended.Wait(5000));
            Assert.True(this.executor.Got.Single().Token.IsCancellationRequested);

            // Cancelling a finished job leaves it complete, so the end of the next job is raised.
            this.ended.Reset();
            this.executor.AwaitMs = 0;
            runner.CancelTask(this.jobs[0]);
            runner.TaskExcute(this.jobs[1]);
            Assert.True(this.ended.Wait(5000));
        }
    }
}
