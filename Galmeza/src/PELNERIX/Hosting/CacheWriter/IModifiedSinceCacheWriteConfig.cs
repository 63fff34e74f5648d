using Json.Schema.Generation;

namespace PELNERIX.Hosting.CacheWriter
{
    /// <summary>
    /// Extends the upload setting with the modified-since retrieval switch.
    /// </summary>
    public interface IModifiedSinceCacheWriteConfig : ICacheWriterObjectConfig
    {
        /// <summary>
        /// Enable support for retrieving objects using modified since strategy
        /// </summary>
        public bool EnableModifiedSince { get; set; }
    }
}
