/*
 * Registers data-reader types for a module's data object on the cache-writer service, together
 * with object config, reader settings and an optional modified-since config path.
 */
using System;
using PELNERIX.Hosting.CacheWriter;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Hosting;

namespace Galmeza.Connector.SDK.Abstraction.Hosting;
public interface ICacheWriterService : IConnectorService
{
    [Obsolete("Should use the RegisterDataReader options that defines the both the TReader and TDataObject type parameters.")]
    void RegisterDataReader<TReader>(string moduleId, string dataObjectUrlPart, ICacheWriterObjectConfig config, DataReaderSettings dataReaderSettings, string[] modifiedSinceDateConfigPath = null)
        where TReader : IDataReaderBase;
    
    /// <summary>
    /// TReader must implement IDataReaderBase; the modified-since path is null when the caller
    /// omits it, and TDataObject carries no constraint.
    /// </summary>
    void RegisterDataReader<TReader, TDataObject>(string moduleId, string dataObjectUrlPart, ICacheWriterObjectConfig config, DataReaderSettings dataReaderSettings, string[] modifiedSinceDateConfigPath = null)
        where TReader : IDataReaderBase;
}
