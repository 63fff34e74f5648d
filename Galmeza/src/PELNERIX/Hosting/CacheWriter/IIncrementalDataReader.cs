namespace PELNERIX.Hosting.CacheWriter
{
    /// <summary>
    ///     Interface to support turning on checkpoint logic for resuming incremental data operations and
    ///     getting the <see href="https://en.wikipedia.org/wiki/Iterator_pattern">enumerator</see>
    ///     of the object retrieval task
    /// </summary>
    public interface IIncrementalDataReader
    {
        /// <summary>
        ///     Create a JSON string containing the checkpoint.  This will be sent as an environment variable to the next run
        ///     of this process.
        /// </summary>
        /// <returns></returns>
        string GetCheckpoint();
    }
}
