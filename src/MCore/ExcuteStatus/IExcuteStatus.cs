namespace MCore.ExcuteStatus
{
    /// <summary>
    /// A status that a job passes through.
    /// </summary>
    public interface IExcuteStatus
    {
    }

    public class RunStatus : IExcuteStatus
    {
    }

    public class FailStatus : IExcuteStatus
    {
    }

    public class CompleteStatus : IExcuteStatus
    {
    }

    public class CancelingStatus : IExcuteStatus
    {
    }

    public class CancelStatus : IExcuteStatus
    {
    }
}
