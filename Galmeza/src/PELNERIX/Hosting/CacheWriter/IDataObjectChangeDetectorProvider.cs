using Galmeza.Connector.SDK.ChangeDetection;
using Microsoft.Extensions.Logging;

namespace PELNERIX.Hosting.CacheWriter
{
    /// <summary>
    /// Data object change detector resolver
    /// </summary>
    public interface IDataObjectChangeDetectorProvider
    {
        /// <summary>
        /// Provide a change detector for a certain data object
        /// </summary>
        /// <param name="dataObjectPath"></param>
        /// <param name="logger"></param>
        /// <returns></returns>
        public IObjectChangeDetector ProvideChangeDetector(string dataObjectPath, ILogger logger);

        /// <summary>
        /// Provide a key resolver for a certain data object
        /// </summary>
        /// <param name="dataObjectPath"></param>
        /// <returns></returns>
        public IKeyResolver ProvideKeyResolver(string dataObjectPath);
    }

    /// <summary>
    /// Key resolver interface
    /// </summary>
    public interface IKeyResolver
    {
        /// <summary>
        /// Resolve the key for the object
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        string ResolveKeyForObject(object obj);
    }
}
