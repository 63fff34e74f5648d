/*
 * Collects data reader registrations into ResolvedDataReaders instead of running a cache writer;
 * RunAsync always throws. Each call appends one entry holding the module id, the data object url
 * part and the reader type.
 */
using PELNERIX.Hosting.CacheWriter;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.CacheWriter;

namespace Galmeza.Connector.SDK.Metadata.DataObjects;

public class ExtractorCacheWriterService : ICacheWriterService
{
    /// <summary>
    /// Entries are appended in call order with no duplicate check.
    /// </summary>
    public readonly List<DataReaderDefinition> ResolvedDataReaders = new();

    public Task RunAsync(CancellationToken cancellationToken)
    {
        throw new NotImplementedException("Does not need to be implemented for the extractor.");
    }

    public void RegisterDataReader<TReader>(string moduleId, string dataObjectUrlPart, ICacheWriterObjectConfig config, DataReaderSettings dataReaderSettings, string[]? modifiedSinceDateConfigPath = null) where TReader : IDataReaderBase
    {
        ResolvedDataReaders.Add(new()
        {
            ModuleId = moduleId,
            DataObjectKey = dataObjectUrlPart,
            DataReaderType = typeof(TReader),
        });
    }

    public void RegisterDataReader<TReader, TDataObject>(string moduleId, string dataObjectUrlPart, ICacheWriterObjectConfig config, DataReaderSettings dataReaderSettings, string[]? modifiedSinceDateConfigPath = null) where TReader : IDataReaderBase
    {
        // Builds the same entry as the single-type overload; TDataObject is not recorded, so both
        // overloads produce identical definitions.
        ResolvedDataReaders.Add(new()
        {
            ModuleId = moduleId,
            DataObjectKey = dataObjectUrlPart,
            DataReaderType = typeof(TReader),
        });
    }
}
