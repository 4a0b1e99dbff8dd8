/*
 * Empty event data; raising it signals that all queued jobs finished.
 */
using System;

namespace MMutliThread.Event
{
    //任务结束
    public class TaskEndEventArgs : EventArgs
    {
        public TaskEndEventArgs()
        {
        }
    }
}
