using MCore.ExcuteStatus;
using System;

namespace MCore.Model
{
    /// <summary>
    /// A job's status holder: its Id and the status it is in.
    /// </summary>
    public class UploadStatus
    {
        private IExcuteStatus excuteStatus;

        public Guid Id { get; } = Guid.NewGuid();

        /// <summary>
        /// True while the job is in CompleteStatus.
        /// </summary>
        public bool IsComplate
        {
            get
            {
                return this.excuteStatus is CompleteStatus;
            }
        }

        public IExcuteStatus GetExcuteStatus()
        {
            return this.excuteStatus;
        }

        public void SetExcuteStatus(IExcuteStatus status)
        {
            this.excuteStatus = status;
        }

        /// <summary>
        /// Enters the status just set, and tells it on the console.
        /// </summary>
        public void Begin()
        {
            Console.WriteLine("task " + this.Id + " " + this.excuteStatus.GetType().Name + "  date:" + DateTime.Now.ToString());
        }
    }
}
