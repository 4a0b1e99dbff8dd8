/*
 * Does one job's work; the returned task ends the run, and the passed source allows cancelling it.
 */
using MCore.Model;
using System.Threading.Tasks;

namespace MMutliThread
{
    public interface IMultiThreadExcute<T>
        where T : UploadParam
    {
        Task Excute(T t, System.Threading.CancellationTokenSource cancelToken);
    }
}
