using Json.Schema.Generation;

namespace PELNERIX.Hosting.CacheWriter
{
    /// <summary>
    /// Joins modified-since retrieval and upload settings with a checkpoint that resumes
    /// incremental reads.
    /// </summary>
    public interface IIncrementalCacheWriterConfig : IModifiedSinceCacheWriteConfig, ICacheWriterObjectConfig
    {
        /// <summary>
        /// Flag to denote using checkpoint logic to support modified-since retrieval
        /// </summary>
        public string? Checkpoint { get; set; }
    }
}
