/*
 * Serves cache records from a local ICacheRepository through the IAppNetworkExplorerClient
 * interface. GetCacheRecordsV2 turns a V2 request into one filter lookup against the repository.
 * It then maps each stored record into a typed CacheRecord by parsing its modified timestamp and
 * deserializing its JSON payload. GetAllCacheRecordsV2 streams records by calling
 * GetCacheRecordsV2 in a loop. It feeds each response's continuation token back into the same
 * request object until a blank token comes back.
 */
using System.Runtime.CompilerServices;
using PELNERIX.Hosting.Action;
using PELNERIX.Hosting.Client;
using PELNERIX.Hosting.Client.AppNetworkExplorer;
using PELNERIX.Hosting.Client.AppNetworkExplorer.Models;
using PELNERIX.Hosting.SystemInterface;
using Galmeza.Connector.SDK.Test.Local.Client.Cache;
using CacheRecord = Galmeza.Connector.SDK.Test.Local.Client.Cache.CacheRecord;

namespace Galmeza.Connector.SDK.Test.Local.Client;

public class LocalAppNetworkExplorerClient : IAppNetworkExplorerClient
{
    /// <summary>
    /// The only state; every cache lookup in this class goes through this repository.
    /// </summary>
    private readonly ICacheRepository _cacheRepository;

    public LocalAppNetworkExplorerClient(ICacheRepository cacheRepository)
    {
        _cacheRepository = cacheRepository;
    }

    public async IAsyncEnumerable<PELNERIX.Hosting.SystemInterface.CacheRecord<T>> GetAllCacheRecordsV2<T>(CacheRecordsRequestV2 request, [EnumeratorCancellation] CancellationToken cancellationToken = new CancellationToken())
    {
        // The loop runs until a response carries no usable continuation token; there is no page or
        // item limit besides that.
        do
        {
            // Each page is awaited in full before any of its items are yielded, so the consumer
            // only ever waits on one page at a time.
            CacheRecordsResponseV2<PELNERIX.Hosting.SystemInterface.CacheRecord<T>> response = await GetCacheRecordsV2<T>(request, cancellationToken);
            foreach (var item in response.Items)
            {
                yield return item;
            }

            // Null, empty and whitespace-only tokens all end the enumeration.
            if (string.IsNullOrWhiteSpace(response.ContinuationToken))
            {
                break;
            }
            // This writes into the caller's request object, so after enumeration the request still
            // holds the last token it was sent with.
            request.ContinuationToken = response.ContinuationToken ;
        } while (true);
    }

    public async Task<CacheRecordsResponseV2<PELNERIX.Hosting.SystemInterface.CacheRecord<T>>> GetCacheRecordsV2<T>(CacheRecordsRequestV2 request, CancellationToken cancellationToken = new CancellationToken())
    {
        // The request's SubscriberId is passed as the repository's WorkspaceId, and the partition
        // key is the same fixed GUID string for every call. Null filters become an empty
        // collection, so the lookup always receives a non-null list.
        var repositoryResponse = await _cacheRepository.LookupRecordByFilters(new LookupByFiltersOperation
        {
            DataObjectId = request.DataObjectId,
            WorkspaceId = request.SubscriberId,
            PartitionKey = Guid.Empty.ToString(),
            Filters = request.Filters ?? []
        });

        // A failed lookup and a successful one with no data are treated alike: both raise an
        // exception instead of returning an empty page.
        if (!repositoryResponse.Successful || repositoryResponse.Data == null)
        {
            throw new Exception("Failed to retrieve cache records");
        }
        
        // Items is a lazy Select, so timestamp parsing and JSON deserialization run only when the
        // items are enumerated, and any format error surfaces there. DateTime.Parse reads
        // ModifiedOn using the current culture's rules.
        return new CacheRecordsResponseV2<PELNERIX.Hosting.SystemInterface.CacheRecord<T>>
        {
            Items = repositoryResponse.Data.Select(record => new PELNERIX.Hosting.SystemInterface.CacheRecord<T>
            {
                Id = record.Id,
                ModifiedUtc = DateTime.Parse(record.ModifiedOn),
                Data = System.Text.Json.JsonSerializer.Deserialize<T>(record.Data)!
            })
        };
    }

    public Task<WrappedHttpResponse<PaginatedResponse<AppNetworkExplorerActionInstance>>> GetActions(ListActionsRequest request, bool includeInput = default, bool includeOutput = default, int pageNumber = 1, int pageSize = 10,
        CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotImplementedException();
    }

    public Task<WrappedHttpResponse<PaginatedResponse<AppNetworkExplorerActionInstance>>> GetActionsByStatusAndPath(int subscriberId, ActionStatus status, ActionPath actionPath,
        bool includeInput = default, bool includeOutput = default, int pageNumber = 1, int pageSize = 10, CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotImplementedException();
    }

    public IAsyncEnumerable<PELNERIX.Hosting.SystemInterface.CacheRecord<T>> GetAllCacheRecords<T>(int subscriberId, int dataObjectId, IEnumerable<ExplorerFilter> filters = null, int pageSize = 10,
        IEnumerable<string> selectProperties = null, CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotImplementedException();
    }

    public async Task<WrappedHttpResponse<PELNERIX.Hosting.SystemInterface.CacheRecord<T>>> GetCacheRecord<T>(string partitionKey, Guid cacheId,
        IEnumerable<string> selectProperties = null, CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotImplementedException();
    }

    public Task<WrappedHttpResponse<PELNERIX.Hosting.SystemInterface.CacheRecord<T>>> GetCacheRecord<T>(int subscriberId, Guid cacheId, IEnumerable<string> selectProperties = null,
        CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotImplementedException();
    }

    public Task<WrappedHttpResponse<PaginatedResponse<PELNERIX.Hosting.SystemInterface.CacheRecord<T>>>> GetCacheRecords<T>(int subscriberId, int dataObjectId,
        IEnumerable<ExplorerFilter> filters = null, int pageNumber = 1, int pageSize = 10,
        IEnumerable<string> selectProperties = null, CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotImplementedException();
    }
}
