/*
 * Shared shape of cache operations: a partition key plus data object and workspace ids.
 */
namespace Galmeza.Connector.SDK.Test.Local.Client.Cache;

public interface ICacheOperation
{
    string PartitionKey { get; init; }
    long DataObjectId { get; init; }
    long WorkspaceId { get; init; }
}
