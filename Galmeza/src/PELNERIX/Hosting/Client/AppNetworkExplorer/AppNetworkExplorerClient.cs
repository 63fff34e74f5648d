/*
 * Sends cache-record and action queries over HTTP. All methods share one HttpClient whose base
 * address comes from options. The single-call methods return a wrapper holding the status code, a
 * success flag, the parsed body on success and a copy of the raw body. GetAllCacheRecords and
 * GetAllCacheRecordsV2 instead throw on failure and keep requesting until the server signals the
 * end. The first pages by page number in the query string; the second sends a token taken from a
 * response header back in the next request body.
 */
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using PELNERIX.Hosting.Action;
using PELNERIX.Hosting.Client.AppNetworkExplorer.Models;
using PELNERIX.Hosting.SystemInterface;
using Microsoft.Extensions.Options;

namespace PELNERIX.Hosting.Client.AppNetworkExplorer;

public class AppNetworkExplorerClient : IAppNetworkExplorerClient
{
    /// <summary>
    /// Every request path below is relative, so each call depends on the BaseAddress set in the
    /// constructor.
    /// </summary>
    private readonly HttpClient _httpClient;

    public AppNetworkExplorerClient(HttpClient httpClient, IOptions<AppNetworkExplorerOptions> explorerOptions)
    {
        _httpClient = httpClient;
        // Relative paths resolve against this Uri by standard Uri rules, so a base URL without a
        // trailing slash has its last path segment replaced rather than extended.
        _httpClient.BaseAddress = new Uri(explorerOptions.Value.BaseUrl);
    }

    public async Task<WrappedHttpResponse<PaginatedResponse<CacheRecord<T>>>> GetCacheRecords<T>(
        int subscriberId,
        int dataObjectId,
        IEnumerable<ExplorerFilter>? filters = null,
        int pageNumber = 1,
        int pageSize = 10,
        IEnumerable<string>? selectProperties = null,
        CancellationToken cancellationToken = default)
    {
        // The options passed below set no naming policy, so these names are written as declared:
        // selectProperties goes out in lower camel case and the others in Pascal case.
        var request = new
        {
            SubscriberId = subscriberId,
            DataObjectId = dataObjectId,
            FilterClauses = filters,
            selectProperties
        };

        // WhenWritingNull leaves FilterClauses and selectProperties out of the body when they are
        // null, instead of sending them as JSON nulls.
        var response = await _httpClient.PostAsJsonAsync($"v1/cache_records?PageNumber={pageNumber}&PageSize={pageSize}",
            request,
            new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            }, cancellationToken).ConfigureAwait(false);

        // Data is parsed only for a success status, but the body is then read again as bytes in
        // every case, so RawContent also carries error bodies.
        return new WrappedHttpResponse<PaginatedResponse<CacheRecord<T>>>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = response.IsSuccessStatusCode ?
                await response.Content.ReadFromJsonAsync<PaginatedResponse<CacheRecord<T>>>(cancellationToken).ConfigureAwait(false)
                : null,
            RawContent = new MemoryStream(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false))
        };
    }

    /// <summary>
    /// Gets all matching cache records from the specified parameters and
    /// immediately yields each cache record from the result set, until
    /// there are no more cache records retrieved from back-end by the filters.
    /// The returned cache records are not unique and may contain duplicates,
    /// as there is no guarantee to the order of results obtained.
    /// </summary>
    public async IAsyncEnumerable<CacheRecord<T>> GetAllCacheRecords<T>(
        int subscriberId,
        int dataObjectId,
        IEnumerable<ExplorerFilter>? filters = null,
        int pageSize = 10,
        IEnumerable<string>? selectProperties = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Paging starts at 1, matching the default of GetCacheRecords.
        var pageNumber = 1;

        while (true)
        {
            var request = new
            {
                SubscriberId = subscriberId,
                DataObjectId = dataObjectId,
                FilterClauses = filters,
                selectProperties
            };

            var response = await _httpClient.PostAsJsonAsync($"v1/cache_records?PageNumber={pageNumber}&PageSize={pageSize}",
                    request,
                    new JsonSerializerOptions
                    {
                        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                    }, cancellationToken)
                .ConfigureAwait(false);

            // A non-success status throws here, so a consumer may already have received records
            // from earlier pages before the exception.
            response.EnsureSuccessStatusCode();

            var responseBodyObj = await response.Content.ReadFromJsonAsync<PaginatedResponse<CacheRecord<T>>>(cancellationToken)
                .ConfigureAwait(false);

            // A body that deserializes to null, such as the JSON literal null, is treated as an
            // error rather than as an empty page.
            if (responseBodyObj is null)
            {
                throw new Exception("Response from App Network Explorer cannot be deserialized properly");
            }

            foreach (var cr in responseBodyObj.Items)
            {
                // Records are yielded one at a time, so the next page is only requested once the
                // consumer has moved past the last record of this one.
                yield return cr;
            }

            // last page, no more results to get
            if (responseBodyObj.PageIndex >= responseBodyObj.PageTotal)
            {
                yield break;
            }

            // The request body is rebuilt unchanged each pass; only the page number in the query
            // string advances.
            pageNumber++;
        }
    }

    /// <summary>
    /// Get cache record's matching a given filter expression. This version uses a continuation token to more quickly enumerate the cache records.
    /// </summary>
    public async Task<CacheRecordsResponseV2<CacheRecord<T>>> GetCacheRecordsV2<T>(
        CacheRecordsRequestV2 request,
        CancellationToken cancellationToken = default)
    {
        // The caller's request object is the whole body; unlike v1 there are no paging parameters
        // in the query string.
        var response = await _httpClient.PostAsJsonAsync("v2/cache_records",
            request,
            new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            }, cancellationToken).ConfigureAwait(false);

        response.EnsureSuccessStatusCode();

        var responseBodyObj = await response.Content.ReadFromJsonAsync<CacheRecordsResponseV2<CacheRecord<T>>>(cancellationToken).ConfigureAwait(false);

        if (responseBodyObj is null)
        {
            throw new Exception("Response from App Network Explorer cannot be deserialized properly");
        }

        // When the x-continuation-token header is present, its first value replaces any token
        // deserialized from the body. Otherwise the body's value is kept as is.
        if (response.Headers.TryGetValues("x-continuation-token", out var values))
        {
            responseBodyObj.ContinuationToken = values.FirstOrDefault();
        }

        return responseBodyObj;
    }

    /// <summary>
    /// Gets all matching cache records from the specified parameters and
    /// immediately yields each cache record from the result set, until
    /// there are no more cache records retrieved from back-end by the filters.
    /// The returned cache records are unique. This version uses a continuation token to more quickly enumerate the cache records.
    /// </summary>
    public async IAsyncEnumerable<CacheRecord<T>> GetAllCacheRecordsV2<T>(CacheRecordsRequestV2 request,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        while (true)
        {
            // Each call sends the request as it currently stands, including the token set at the
            // end of the previous pass.
            var response = await GetCacheRecordsV2<T>(request, cancellationToken).ConfigureAwait(false);

            foreach (var cr in response.Items)
            {
                yield return cr;
            }

            // A null, empty or whitespace token ends enumeration. If three pages return tokens
            // "a", "b" and none, three requests are sent.
            if (string.IsNullOrWhiteSpace(response.ContinuationToken))
            {
                break;
            }

            // This writes to the caller's own request object, so reusing it after enumeration
            // starts from the last token set instead of from the first page.
            request.ContinuationToken = response.ContinuationToken;
        }
    }

    public async Task<WrappedHttpResponse<CacheRecord<T>>> GetCacheRecord<T>(
        string partitionKey,
        Guid cacheId,
        IEnumerable<string>? selectProperties = null,
        CancellationToken cancellationToken = default)
    {
        // Escaping keeps a partition key containing characters such as "/" or "?" inside one path
        // segment.
        var queryPath =
            $"v1/cache_records/{Uri.EscapeDataString(partitionKey)}/{cacheId}?PartitionKeyType=raw";
        if (selectProperties is not null)
        {
            // Each name becomes its own repeated parameter, appended as given: ["a","b"] adds
            // "&SelectProperties=a&SelectProperties=b", and an empty list adds nothing.
            queryPath += string.Concat(selectProperties.Select(p => "&SelectProperties=" + p));
        }

        var response = await _httpClient.GetAsync(queryPath, cancellationToken)
            .ConfigureAwait(false);

        return new WrappedHttpResponse<CacheRecord<T>>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = response.IsSuccessStatusCode ?
                await response.Content.ReadFromJsonAsync<CacheRecord<T>>(cancellationToken).ConfigureAwait(false)
                : null,
            RawContent = new MemoryStream(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false))
        };
    }

    /// <summary>
    /// Same lookup as the overload above, but the partition is given as a subscriber id, which
    /// needs no escaping, and PartitionKeyType says so.
    /// </summary>
    public async Task<WrappedHttpResponse<CacheRecord<T>>> GetCacheRecord<T>(
        int subscriberId,
        Guid cacheId,
        IEnumerable<string>? selectProperties = null,
        CancellationToken cancellationToken = default)
    {
        var queryPath =
            $"v1/cache_records/{subscriberId}/{cacheId}?PartitionKeyType=subscriberId";
        if (selectProperties is not null)
        {
            queryPath += string.Concat(selectProperties.Select(p => "&SelectProperties=" + p));
        }

        // Null selectProperties leaves the path with only the PartitionKeyType parameter.
        var response = await _httpClient.GetAsync(queryPath, cancellationToken)
            .ConfigureAwait(false);

        return new WrappedHttpResponse<CacheRecord<T>>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = response.IsSuccessStatusCode ?
                await response.Content.ReadFromJsonAsync<CacheRecord<T>>(cancellationToken).ConfigureAwait(false)
                : null,
            RawContent = new MemoryStream(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false))
        };
    }

    public async Task<WrappedHttpResponse<PaginatedResponse<AppNetworkExplorerActionInstance>>> GetActions(ListActionsRequest request, bool includeInput = false,
        bool includeOutput = false,
        int pageNumber = 1,
        int pageSize = 10,
        CancellationToken cancellationToken = default)
    {
        // No serializer options are passed here, so PostAsJsonAsync uses its web defaults (camel
        // case names, nulls written). The bool flags appear in the query as "True" or "False".
        var response = await _httpClient.PostAsJsonAsync($"v1/actions?includeInput={includeInput}&includeOutput={includeOutput}&pageNumber={pageNumber}&pageSize={pageSize}",
                request,
                cancellationToken)
            .ConfigureAwait(false);

        return new WrappedHttpResponse<PaginatedResponse<AppNetworkExplorerActionInstance>>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = response.IsSuccessStatusCode ?
                await response.Content.ReadFromJsonAsync<PaginatedResponse<AppNetworkExplorerActionInstance>>(cancellationToken).ConfigureAwait(false) 
                : null,
            RawContent = new MemoryStream(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false))
        };
    }
    
    public async Task<WrappedHttpResponse<PaginatedResponse<AppNetworkExplorerActionInstance>>> 
        GetActionsByStatusAndPath(
            int subscriberId,
            ActionStatus status,
            ActionPath actionPath,
            bool includeInput = false,
            bool includeOutput = false,
            int pageNumber = 1,
            int pageSize = 10,
            CancellationToken cancellationToken = default)
    {
        // The filter values are the enum member names produced by ToString, both compared with the
        // Equal operator.
        var request = new ListActionsRequest
        {
            SubscriberId = subscriberId,
            StatusFilter = new ExplorerFilter { Operator = "Equal", Value = status.ToString() },
            ActionPathFilter = new ExplorerFilter { Operator = "Equal", Value = actionPath.ToString() }
        };
       
        // All query and paging parameters are passed through unchanged, so this returns the same
        // wrapper GetActions does.
        return await GetActions(request, includeInput, includeOutput, pageNumber, pageSize, cancellationToken)
            .ConfigureAwait(false);
    }
}
