namespace PELNERIX.Hosting
{
    /// <summary>
    /// Status of a job
    /// </summary>
    public enum JobStatus
    {
        /// <summary>
        /// Job is queued
        /// </summary>
        Queued = 5,
        /// <summary>
        /// Job is Starting up
        /// </summary>
        Starting = 9,
        /// <summary>
        /// Job has started
        /// </summary>
        Started = 10,
        /// <summary>
        /// Job has failed
        /// </summary>
        Failed = 20,
        /// <summary>
        /// Job has finished
        /// </summary>
        Finished = 30,
        /// <summary>
        /// Job has ran out of time
        /// </summary>
        TimedOut = 40,
        /// <summary>
        /// Job has been Skipped
        /// </summary>
        Skipped = 50,
        /// <summary>
        /// Job has been cancelled
        /// </summary>
        Cancelled = 60,
    }
}
