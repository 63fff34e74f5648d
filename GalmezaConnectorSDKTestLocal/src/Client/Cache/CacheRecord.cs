/*
 * Holds one cached data object with a Guid id, its owning ids, string timestamps, serialized data
 * and a hash of it.
 */
namespace Galmeza.Connector.SDK.Test.Local.Client.Cache
{
    public class CacheRecord
    {
        public Guid Id { get; set; }
        public int DataObjectId { get; set;}
        public long WorkspaceId { get; set;}
        public string CreatedOn { get; set; }
        public string ModifiedOn { get; set; }
        public string Data { get; set; }
        public string DataHash { get; set; }
    }
}
