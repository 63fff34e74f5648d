/*
 * Reads the modified-since time for a reader from its config, and tries to store a new
 * modified-since pointer in the service config, reporting success as a bool.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PELNERIX.Hosting.CacheWriter;

namespace Galmeza.Connector.SDK.CacheWriter;
public interface ICacheWriterConfigManager
{
    DateTime? GetModifiedSinceDateTime(DataReaderInfo readerInfo, ICacheWriterObjectConfig config, IDataReaderBase reader);

    Task<bool> TrySetNewModifiedSincePointerInServiceConfig(DataReaderInfo readerInfo, string pointer, CancellationToken cancellationToken = default);
}
