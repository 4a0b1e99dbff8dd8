namespace MCore.Model
{
    /// <summary>
    /// The base class of a job.
    /// </summary>
    public class UploadParam
    {
        /// <summary>
        /// The job's status holder, made with it.
        /// </summary>
        public UploadStatus Status { get; } = new UploadStatus();

        /// <summary>
        /// How much of the job is done, from 0 to 1; 1 means the job is whole.
        /// </summary>
        public double UploadRatio { get; set; }
    }
}
