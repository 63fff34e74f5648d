/*
 * Contract for asynchronously turning one sync operation, given a JSON schema and a cache sync
 * context, into a synced-item response.
 */
using PELNERIX.Hosting.CacheWriter;
using Json.Schema;
using Galmeza.Connector.SDK.Test.Local.Client.Cache;
using PELNERIX.Hosting.Client.AppNetwork.Models;

namespace Galmeza.Connector.SDK.Test.Local.Client.Validation;

public interface IAppNetworkServerValidator
{
    Task<SyncedItemResponse> ProcessOperation(JsonSchema schema,SyncOperation syncOperation, CacheSyncContext syncContext);
}
