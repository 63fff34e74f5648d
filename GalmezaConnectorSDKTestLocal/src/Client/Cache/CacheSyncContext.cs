/*
 * Supplies the partition key and owning ids that ToCacheOperation copies onto each operation, plus
 * a data object key.
 */
namespace Galmeza.Connector.SDK.Test.Local.Client.Cache
{
    public class CacheSyncContext
    {
        public required string PartitionKey { get; init; }
        public int DataObjectId { get; init; }
        public long WorkspaceId { get; init; }
        public required string DataObjectKey { get; init; }
    }
}
