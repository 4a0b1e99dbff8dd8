namespace MMutliThread.Event
{
    //任务结束
    public delegate void TaskEnd(object obj, TaskEndEventArgs args);
}
