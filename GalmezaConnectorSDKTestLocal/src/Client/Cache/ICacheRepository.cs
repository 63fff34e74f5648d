/*
 * Asynchronous cache store contract with single-record, key-based and filter-based lookups, plus
 * create, update and delete. Each returns a response that carries a status code and, for lookups
 * and create, data. ExecuteOperation accepts any ICacheOperation. ValidateExistingDatabase takes a
 * partition key.
 */
namespace Galmeza.Connector.SDK.Test.Local.Client.Cache;

public interface ICacheRepository
{
    Task<CacheRepositoryResponse<CacheRecord>> LookupRecord(LookupOperation operation);
    Task<CacheRepositoryResponse<IEnumerable<CacheRecord>>> LookupRecordByKeys(LookupByKeysOperation operation);
    Task<CacheRepositoryResponse<IEnumerable<CacheRecord>>> LookupRecordByFilters(LookupByFiltersOperation operation);
    Task<CacheRepositoryResponse> DeleteRecord(DeleteOperation operation);
    Task<CacheRepositoryResponse> UpdateRecord(UpdateOperation operation);
    Task<CacheRepositoryResponse<Guid>> CreateRecord(CreateOperation operation);
    Task<CacheRepositoryResponse> ExecuteOperation(ICacheOperation operation);
    Task ValidateExistingDatabase(string partitionKey);
}
