/*
 * Turns a sync operation into a typed cache operation and defines the operation types the cache
 * works with. ToCacheOperation picks delete, create or update from the operation name, ignoring
 * case. It copies the partition key and owning ids from the sync context, takes the Id from an
 * existing cache record when one is given, and serializes the payload to a JSON string. The lookup
 * types carry only the targeting fields plus an Id, a key map or a filter list.
 */
using PELNERIX.Hosting.CacheWriter;
using PELNERIX.Hosting.Client.AppNetworkExplorer.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Galmeza.Connector.SDK.Test.Local.Client.Cache
{
    public static class CacheExtensions
    {
        /// <summary>
        /// Arms are tried top to bottom on the upper-cased name and the payload. A Newtonsoft
        /// JToken is written with JsonConvert, and any other payload, null included, goes through
        /// System.Text.Json; for example, UPDATE with a plain object gives an UpdateOperation whose
        /// Data is that object's JSON. DELETE ignores the payload, a missing cacheRecord leaves Id
        /// empty, and any other name throws ArgumentOutOfRangeException.
        /// </summary>
        public static ICacheOperation ToCacheOperation(this SyncOperation operation, CacheSyncContext syncContext, CacheRecord? cacheRecord) => (operation.Operation.ToUpperInvariant(), operation.Data) switch
        {
            ("DELETE", _) => new DeleteOperation
            {
                Id = cacheRecord?.Id.ToString() ?? string.Empty,
                PartitionKey = syncContext.PartitionKey,
                DataObjectId = syncContext.DataObjectId,
                WorkspaceId = syncContext.WorkspaceId,
            },
            ("INSERT", JToken newtonsoftToken) => new CreateOperation
            {
                Id = cacheRecord?.Id.ToString() ?? string.Empty,
                PartitionKey = syncContext.PartitionKey,
                DataObjectId = syncContext.DataObjectId,
                WorkspaceId = syncContext.WorkspaceId,
                Data = JsonConvert.SerializeObject(newtonsoftToken),
            },
            ("INSERT", _) when operation.Data is not JToken => new CreateOperation
            {
                Id = cacheRecord?.Id.ToString() ?? string.Empty,
                PartitionKey = syncContext.PartitionKey,
                DataObjectId = syncContext.DataObjectId,
                WorkspaceId = syncContext.WorkspaceId,
                Data = System.Text.Json.JsonSerializer.Serialize(operation.Data),
            },
            ("UPDATE", JToken newtonsoftToken) => new UpdateOperation
            {
                Id = cacheRecord?.Id.ToString() ?? string.Empty,
                PartitionKey = syncContext.PartitionKey,
                DataObjectId = syncContext.DataObjectId,
                WorkspaceId = syncContext.WorkspaceId,
                Data = JsonConvert.SerializeObject(newtonsoftToken),
            },
            ("UPDATE", _) when operation.Data is not JToken => new UpdateOperation
            {
                Id = cacheRecord?.Id.ToString() ?? string.Empty,
                PartitionKey = syncContext.PartitionKey,
                DataObjectId = syncContext.DataObjectId,
                WorkspaceId = syncContext.WorkspaceId,
                Data = System.Text.Json.JsonSerializer.Serialize(operation.Data),
            },
            _ => throw new ArgumentOutOfRangeException(),
        };
    }

    public class LookupOperation : ICacheOperation
    {
        public required string PartitionKey { get; init; }
        public long DataObjectId { get; init; }
        public long WorkspaceId { get; init; }
        public required string Id {get; init;}
    }

    public class LookupByKeysOperation : ICacheOperation
    {
        public required string PartitionKey { get; init; }
        public long DataObjectId { get; init; }
        public long WorkspaceId { get; init; }
        /// <summary>
        /// Maps each string key to its (dataPath, key) pairs, and starts as an empty dictionary
        /// when not set at init.
        /// </summary>
        public IDictionary<string, IEnumerable<(string dataPath, object key)>> Keys { get; init; } = new Dictionary<string, IEnumerable<(string dataPath, object key)>>();
    }

    public class LookupByFiltersOperation : ICacheOperation
    {
        public required string PartitionKey { get; init; }
        public long DataObjectId { get; init; }
        public long WorkspaceId { get; init; }
        /// <summary>
        /// Starts as an empty array when not set, so enumerating it needs no null check unless null
        /// is assigned explicitly.
        /// </summary>
        public IEnumerable<ExplorerFilter> Filters { get; init; } = Array.Empty<ExplorerFilter>();
    }

    public class DeleteOperation : ICacheOperation
    {
        public required string PartitionKey { get; init; }
        public long DataObjectId { get; init; }
        public long WorkspaceId { get; init; }
        /// <summary>
        /// Settable after construction, unlike the targeting fields; ToCacheOperation fills it with
        /// an empty string when no cache record exists.
        /// </summary>
        public string Id { get; set; }
    }

    public class UpdateOperation : ICacheOperation
    {
        public required string PartitionKey { get; init; }
        public long DataObjectId { get; init; }
        public long WorkspaceId { get; init; }
        public string Id { get; set; }
        public required string Data { get; set; }
        /// <summary>
        /// ToCacheOperation never sets this, so operations it builds carry a null Ttl.
        /// </summary>
        public int? Ttl { get; set; }
    }

    public class CreateOperation : ICacheOperation
    {
        public required string PartitionKey { get; init; }
        public long DataObjectId { get; init; }
        public long WorkspaceId { get; init; }
        public string Id { get; set; }
        public required string Data { get; set; }
        public int? Ttl { get; set; }
    }
}
