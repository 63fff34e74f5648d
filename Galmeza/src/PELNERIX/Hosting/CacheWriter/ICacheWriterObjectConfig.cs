using Json.Schema.Generation;

namespace PELNERIX.Hosting.CacheWriter
{
    /// <summary>
    /// Cache writer object configuration for jobs
    /// </summary>
    public interface ICacheWriterObjectConfig
    {
        /// <summary>
        /// Flag to determine if the object data should be uploaded to a file store and the url added to the message bus message
        /// </summary>
        public bool UploadObject { get; set; }
    }
}
