/*
 * Copies each named file into a target folder through one of two runners, then prints every file's
 * Id, path, ratio and final status name. Main turns the arguments after the target into FileParam
 * jobs and queues each with TaskExcute. It passes the jobs named after --cancel to CancelTask,
 * then blocks on a ManualResetEventSlim that the runner's TaskEndEvent sets. The "custom" mode
 * sets the worker count after queueing and cancelling, while the "token" mode sets it before.
 * CopyExcute does the work for both runners, reading 4096-byte chunks and updating the job's ratio
 * after each write.
 */
using MCore.Model;
using MMutliThread;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Example
{
    /// <summary>
    /// A job: one source file to upload.
    /// </summary>
    public class FileParam : UploadParam
    {
        public string FilePath { get; set; }
    }

    /// <summary>
    /// "Uploads" a file by copying it into a target folder in chunks.
    /// </summary>
    public class CopyExcute : IMultiThreadExcute<FileParam>
    {
        private string target;

        public CopyExcute(string target)
        {
            this.target = target;
        }

        /// <summary>
        /// Prints why a file could not be copied, and leaves its ratio below 1.
        /// </summary>
        public async Task Excute(FileParam t, System.Threading.CancellationTokenSource cancelToken)
        {
            try
            {
                using (FileStream source = File.OpenRead(t.FilePath))
                using (FileStream copy = File.Create(Path.Combine(Directory.CreateDirectory(this.target).FullName, Path.GetFileName(t.FilePath))))
                {
                    byte[] buffer = new byte[4096];
                    // read starts at 1 only so the loop is entered; the loop ends once ReadAsync
                    // returns 0 at end of file, or when the token is cancelled, which leaves a
                    // partial copy.
                    for (int read = 1; read > 0 && !cancelToken.IsCancellationRequested;)
                    {
                        read = await source.ReadAsync(buffer, 0, buffer.Length);
                        await copy.WriteAsync(buffer, 0, read);
                        // For a 10000-byte file the first pass gives 4096 / 10000 = 0.4096; an
                        // empty file gets 1 directly instead of 0 / 0, which would be NaN.
                        t.UploadRatio = source.Length == 0 ? 1 : (double)source.Position / source.Length;
                    }
                }
            }
            catch (Exception e)
            {
                // The exception is not rethrown, so Excute's task completes normally for the
                // runner.
                Console.WriteLine("upload failed: " + t.FilePath + ": " + e.Message);
            }
        }
    }

    public class Program
    {
        public static int Main(string[] args)
        {
            int workers = 0;
            int cancelAt = Array.IndexOf(args, "--cancel");
            // A cancelAt of 3 means no file comes before --cancel, and the last index means no
            // file follows it.
            if (args.Length < 4 || (args[0] != "custom" && args[0] != "token") || !int.TryParse(args[1], out workers) || workers < 1 || cancelAt == 3 || cancelAt == args.Length - 1)
            {
                Console.WriteLine("usage: custom|token <workers> <target folder> <file>... [--cancel <file>...]");
                return 1;
            }
            List<FileParam> files = args.Skip(3).Where(a => a != "--cancel").Select(a => new FileParam { FilePath = a }).ToList();
            // With the args custom 2 out a b --cancel c, cancelAt is 5 and files is [a, b, c], so
            // skipping 5 - 3 = 2 leaves [c].
            List<FileParam> cancel = cancelAt < 0 ? new List<FileParam>() : files.Skip(cancelAt - 3).ToList();
            CopyExcute excute = new CopyExcute(args[2]);
            System.Threading.ManualResetEventSlim ended = new System.Threading.ManualResetEventSlim();

            if (args[0] == "custom")
            {
                var runner = new CustomLimitedTask<FileParam>(excute);
                runner.TaskEndEvent += (obj, e) => ended.Set();
                files.ForEach(runner.TaskExcute);
                cancel.ForEach(runner.CancelTask);
                runner.SetTaskCount(workers);
            }
            else
            {
                var runner = new MultiThreadExcuteWithCancelToken<FileParam>(excute);
                runner.TaskEndEvent += (obj, e) => ended.Set();
                runner.SetTaskCount(workers);
                files.ForEach(runner.TaskExcute);
                cancel.ForEach(runner.CancelTask);
            }

            ended.Wait();
            foreach (FileParam file in files)
            {
                Console.WriteLine(file.Status.Id + " " + file.FilePath + " " + file.UploadRatio + " " + file.Status.GetExcuteStatus().GetType().Name);
            }
            return 0;
        }
    }
}
