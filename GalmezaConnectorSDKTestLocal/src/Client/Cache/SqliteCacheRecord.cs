/*
 * Holds a cache row with a text Id and turns it into a CacheRecord, parsing that Id into a Guid
 * along the way.
 */
namespace Galmeza.Connector.SDK.Test.Local.Client.Cache
{
    public class SqliteCacheRecord
    {
        public string Id { get; set; }
        public int DataObjectId { get; set; }
        public long WorkspaceId { get; set; }
        /// <summary>
        /// Returns the same value as WorkspaceId under another name; it has no setter and stores
        /// nothing of its own.
        /// </summary>
        public long SubscriberId => WorkspaceId;
        public string CreatedOn { get; set; }
        public string ModifiedOn { get; set; }
        public string Data { get; set; }
        public string DataHash { get; set; }


        /// <summary>
        /// Copies every stored field across; Guid.Parse throws when Id is not a valid GUID string.
        /// </summary>
        public static CacheRecord ToCacheRecord(SqliteCacheRecord record)
        {
            return new CacheRecord
            {
                Id = Guid.Parse(record.Id),
                CreatedOn = record.CreatedOn,
                Data = record.Data,
                DataObjectId = record.DataObjectId,
                ModifiedOn = record.ModifiedOn,
                WorkspaceId = record.WorkspaceId,
                DataHash = record.DataHash
            };
        }
    }
}
