using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PELNERIX.Hosting.Action;
using PELNERIX.Hosting.Client.AppNetworkExplorer.Models;
using PELNERIX.Hosting.SystemInterface;

namespace PELNERIX.Hosting.Client.AppNetworkExplorer
{
    /// <summary>
    /// Reads cache records and action instances from the platform. The V1 list calls page by number
    /// and size, defaulting to page 1 with 10 per page. The V2 calls take a request object instead
    /// and are the ones the obsolete markers point to. The GetAll methods return async streams, so
    /// records can be consumed as they arrive rather than loaded all at once. Of the two
    /// GetCacheRecord overloads, the one taking a partition key matches the endpoint that needs the
    /// trailing partition key and select parts, while the subscriber id form is marked deprecated
    /// in its summary. Passing null select properties leaves the choice of returned fields to the
    /// client. The action listing calls are marked obsolete as no longer supported.
    /// </summary>
    public interface IAppNetworkExplorerClient
    {
        /// <summary>
        ///     Get a single cache record
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="subscriberId"></param>
        /// <param name="dataObjectId"></param>
        /// <param name="filters"></param>
        /// <param name="pageNumber"></param>
        /// <param name="pageSize"></param>
        /// <param name="selectProperties"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [Obsolete("Use GetCacheRecordsV2 instead")]
        Task<WrappedHttpResponse<PaginatedResponse<CacheRecord<T>>>> GetCacheRecords<T>(
            int subscriberId,
            int dataObjectId, IEnumerable<ExplorerFilter> filters = null, int pageNumber = 1, int pageSize = 10,
            IEnumerable<string> selectProperties = null, CancellationToken cancellationToken = default);


        /// <summary>
        ///     Gets all the records for a particular object in the data store for a particular subscriber
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="subscriberId"></param>
        /// <param name="dataObjectId"></param>
        /// <param name="filters"></param>
        /// <param name="pageNumber"></param>
        /// <param name="pageSize"></param>
        /// <param name="selectProperties"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [Obsolete("Use GetAllCacheRecordsV2 instead")]
        IAsyncEnumerable<CacheRecord<T>> GetAllCacheRecords<T>(int subscriberId,
            int dataObjectId, IEnumerable<ExplorerFilter> filters = null,
            int pageSize = 10, IEnumerable<string> selectProperties = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        ///     Get a cache record...  End point now requires trailing path for type of data object's partition key.
        ///     It also requires trailing select= to denote what columns to display.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="partitionKey"></param>
        /// <param name="cacheId"></param>
        /// <param name="selectProperties"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<WrappedHttpResponse<CacheRecord<T>>> GetCacheRecord<T>(string partitionKey, Guid cacheId, IEnumerable<string> selectProperties = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        ///     Gets a cache record
        ///     This endpoint is deprecated and will not be supported in the future.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="subscriberId"></param>
        /// <param name="cacheId"></param>
        /// <param name="selectProperties"> the properties that will show up in the response body, distinct properties must be used.</param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<WrappedHttpResponse<CacheRecord<T>>> GetCacheRecord<T>(int subscriberId, Guid cacheId, IEnumerable<string> selectProperties = null,
            CancellationToken cancellationToken = default);

        /// <summary>
        ///     Gets an action instance
        /// </summary>
        /// <param name="request"></param>
        /// <param name="includeInput"></param>
        /// <param name="includeOutput"></param>
        /// <param name="pageNumber"></param>
        /// <param name="pageSize"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [Obsolete("No longer supported")]
        Task<WrappedHttpResponse<PaginatedResponse<AppNetworkExplorerActionInstance>>> GetActions(
            ListActionsRequest request, bool includeInput = false,
            bool includeOutput = false, int pageNumber = 1, int pageSize = 10, CancellationToken cancellationToken = default);

        /// <summary>
        ///     Gets an action instance by subscriber with action status and path
        /// </summary>
        /// <param name="subscriberId"></param>
        /// <param name="status"></param>
        /// <param name="actionPath"></param>
        /// <param name="includeInput"></param>
        /// <param name="includeOutput"></param>
        /// <param name="pageNumber"></param>
        /// <param name="pageSize"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        [Obsolete("No longer supported")]
        Task<WrappedHttpResponse<PaginatedResponse<AppNetworkExplorerActionInstance>>> GetActionsByStatusAndPath(
            int subscriberId,
            ActionStatus status,
            ActionPath actionPath,
            bool includeInput = false, bool includeOutput = false,
            int pageNumber = 1,
            int pageSize = 10, CancellationToken cancellationToken = default);


        /// <summary>
        /// Get cache records
        /// </summary>
        /// <param name="request"></param>
        /// <param name="cancellationToken"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public Task<CacheRecordsResponseV2<CacheRecord<T>>> GetCacheRecordsV2<T>(CacheRecordsRequestV2 request, CancellationToken cancellationToken = default);


        /// <summary>
        ///     Gets all the records for a particular object in the data store for a particular subscriber
        /// </summary>
        IAsyncEnumerable<CacheRecord<T>> GetAllCacheRecordsV2<T>(CacheRecordsRequestV2 request, CancellationToken cancellationToken = default);
    }
}
