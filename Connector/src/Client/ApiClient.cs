/*
 * Sends requests to the target system's meal-planning API and turns each reply into an
 * ApiResponse. Every method awaits SendRequest with a relative URL and records three things:
 * whether the status is exactly 200, the numeric status, and the body stream. On success it
 * deserializes that stream into Data with default System.Text.Json settings, so property names
 * match case-sensitively unless the target type maps them. Any other status raises ApiException
 * carrying the status and the body, except in TestConnection, which lets EnsureSuccessStatusCode
 * throw. Credentials are not added here; the registered message handler appends them to each
 * request.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using Connector.App.v1.MealPlanning;

namespace Connector.Client;

public partial class ApiClient : ITargetSystemApiClient
{
    /// <summary>
    /// Get records with pagination
    /// </summary>
    public async Task<ApiResponse<PaginatedResponse<T>>> GetRecords<T>(
        string relativeUrl,
        int page,
        CancellationToken cancellationToken = default
    )
    {
        // The page parameter is joined with '&' when the URL already has a query and with '?'
        // otherwise. For example, "templates?hash=abc" with page 2 becomes
        // "templates?hash=abc&page=2", and "recipes" with page 3 becomes "recipes?page=3".
        var response = await SendRequest(HttpMethod.Get, $"{relativeUrl}{(relativeUrl.Contains('?') ? '&' : '?')}page={page}", null, cancellationToken).ConfigureAwait(false);

        // Only status 200 counts as success, so 201 or 204 end in the ApiException below. The body
        // is read as a stream in both cases so that the exception can carry it.
        var apiResponse = new ApiResponse<PaginatedResponse<T>>
        {
            IsSuccessful = response.StatusCode == HttpStatusCode.OK,
            StatusCode = (int)response.StatusCode,
            RawResult = await response.Content.ReadAsStreamAsync(cancellationToken),
        };
        if (apiResponse is { IsSuccessful: true, RawResult: not null })
        {
            var deserialized = await JsonSerializer.DeserializeAsync<PaginatedResponse<T>>(
                apiResponse.RawResult,
                cancellationToken: cancellationToken
            );
            // The response is rebuilt because its properties are init-only. Status and stream
            // carry over, and Data holds the page, which is null if the body is the JSON literal
            // null.
            apiResponse = new ApiResponse<PaginatedResponse<T>>
            {
                IsSuccessful = apiResponse.IsSuccessful,
                StatusCode = apiResponse.StatusCode,
                RawResult = apiResponse.RawResult,
                Data = deserialized,
            };
            return apiResponse;
        }

        // Reached for any non-200 status; the body stream has not been read on this path, so the
        // caller can still inspect it.
        throw new ApiException
        {
            StatusCode = apiResponse.StatusCode,
            Content = apiResponse.RawResult,
        };
    }

    /// <summary>
    /// Get records since a specific timestamp
    /// </summary>
    public async Task<ApiResponse<IEnumerable<T>>> GetRecordsSince<T>(
        string relativeUrl,
        string since,
        CancellationToken cancellationToken = default
    )
    {
        // The since argument is sent URL-escaped as the "since" query parameter.
        var response = await SendRequest(HttpMethod.Get, $"{relativeUrl}{(relativeUrl.Contains('?') ? '&' : '?')}since={Uri.EscapeDataString(since)}", null, cancellationToken).ConfigureAwait(false);

        // With relativeUrl "orders?type=a" and since "x y", the request above went to
        // "orders?type=a&since=x%20y".
        var apiResponse = new ApiResponse<IEnumerable<T>>
        {
            IsSuccessful = response.StatusCode == HttpStatusCode.OK,
            StatusCode = (int)response.StatusCode,
            RawResult = await response.Content.ReadAsStreamAsync(cancellationToken),
        };
        if (apiResponse is { IsSuccessful: true, RawResult: not null })
        {
            // The body must be a bare JSON array; a wrapping object such as the paginated shape
            // makes this call throw JsonException rather than ApiException.
            var deserialized = await JsonSerializer.DeserializeAsync<IEnumerable<T>>(
                apiResponse.RawResult,
                cancellationToken: cancellationToken
            );
            apiResponse = new ApiResponse<IEnumerable<T>>
            {
                IsSuccessful = apiResponse.IsSuccessful,
                StatusCode = apiResponse.StatusCode,
                RawResult = apiResponse.RawResult,
                Data = deserialized,
            };
            return apiResponse;
        }

        throw new ApiException
        {
            StatusCode = apiResponse.StatusCode,
            Content = apiResponse.RawResult,
        };
    }

    /// <summary>
    /// Get a single record without response content
    /// </summary>
    public async Task<ApiResponse> GetNoContent(CancellationToken cancellationToken = default)
    {
        // The path is fixed and the request is a POST with no body, so the caller has no say in
        // what is sent.
        var response = await SendRequest(HttpMethod.Post, "mealplanner/generate", null, cancellationToken).ConfigureAwait(false);
        var apiResponse = new ApiResponse
        {
            IsSuccessful = response.StatusCode == HttpStatusCode.OK,
            StatusCode = (int)response.StatusCode,
            RawResult = await response.Content.ReadAsStreamAsync(cancellationToken),
        };

        // On success, the status and the unread body stream are returned without any
        // deserialization.
        if (apiResponse is { IsSuccessful: true, RawResult: not null })
        {
            return apiResponse;
        }
        
        throw new ApiException
        {
            StatusCode = apiResponse.StatusCode,
            Content = apiResponse.RawResult,
        };
    }

    /// <summary>
    /// Post data object to create a new resource
    /// </summary>
    public async Task<ApiResponse<T>> PostDataObject<T>(
        string relativeUrl,
        object requestBody,
        CancellationToken cancellationToken = default
    )
    {
        var response = await SendRequest(HttpMethod.Post, relativeUrl, requestBody, cancellationToken).ConfigureAwait(false);

        var apiResponse = new ApiResponse<T>
        {
            IsSuccessful = response.StatusCode == HttpStatusCode.OK,
            StatusCode = (int)response.StatusCode,
            RawResult = await response.Content.ReadAsStreamAsync(cancellationToken)
        };
        // A 201 Created reply does not pass this check; only 200 leads to deserializing the
        // returned resource into T.
        if (apiResponse is { IsSuccessful: true, RawResult: not null })
        {
            var deserialized = await JsonSerializer.DeserializeAsync<T>(apiResponse.RawResult, cancellationToken: cancellationToken);
            apiResponse = new ApiResponse<T>
            {
                IsSuccessful = apiResponse.IsSuccessful,
                StatusCode = apiResponse.StatusCode,
                RawResult = apiResponse.RawResult,
                Data = deserialized
            };
            return apiResponse;
        }

        throw new ApiException
        {
            StatusCode = apiResponse.StatusCode,
            Content = apiResponse.RawResult
        };
    }
    
    /// <summary>
    /// Get data object by day
    /// </summary>
    public async Task<ApiResponse<T>> GetByDay<T>(
        string relativeUrl,
        CancellationToken cancellationToken = default
    )
    {
        // relativeUrl is sent unchanged, so any day or hash parameters must already be in it; the
        // auth handler appends the credentials after that existing query.
        var response = await SendRequest(HttpMethod.Get, relativeUrl, null, cancellationToken).ConfigureAwait(false);

        var apiResponse = new ApiResponse<T>
        {
            IsSuccessful = response.StatusCode == HttpStatusCode.OK,
            StatusCode = (int)response.StatusCode,
            RawResult = await response.Content.ReadAsStreamAsync(cancellationToken),
        };
        if (apiResponse is { IsSuccessful: true, RawResult: not null })
        {
            var deserialized = await JsonSerializer.DeserializeAsync<T>(
                apiResponse.RawResult,
                cancellationToken: cancellationToken
            );
            apiResponse = new ApiResponse<T>
            {
                IsSuccessful = apiResponse.IsSuccessful,
                StatusCode = apiResponse.StatusCode,
                RawResult = apiResponse.RawResult,
                Data = deserialized,
            };
            return apiResponse;
        }

        throw new ApiException
        {
            StatusCode = apiResponse.StatusCode,
            Content = apiResponse.RawResult,
        };
    }

    /// <summary>
    /// Check that the target system can be reached
    /// </summary>
    public async Task<ApiResponse> TestConnection(CancellationToken cancellationToken = default)
    {
        var response = await SendRequest(HttpMethod.Get, "mealplanner/*/templates", null, cancellationToken).ConfigureAwait(false);
        // A non-success status throws HttpRequestException here, and ConnectionTestHandler reads
        // the status from it. IsSuccessful below can therefore be false only for a 2xx status
        // other than 200.
        response.EnsureSuccessStatusCode();

        return new ApiResponse
        {
            IsSuccessful = response.StatusCode == HttpStatusCode.OK,
            StatusCode = (int)response.StatusCode,
        };
    }

    /// <summary>
    /// Get collection of objects
    /// </summary>
    public async Task<ApiResponse<IEnumerable<T>>> GetMealPlanningTemplates<T>(
        CancellationToken cancellationToken = default
        )
    {
        var response = await SendRequest(HttpMethod.Get, "mealplanner/*/templates", null, cancellationToken).ConfigureAwait(false);
        
        var apiResponse = new ApiResponse<IEnumerable<T>>
        {
            IsSuccessful = response.StatusCode == HttpStatusCode.OK,
            StatusCode = (int)response.StatusCode,
            RawResult = await response.Content.ReadAsStreamAsync(cancellationToken)
        };
        if (apiResponse is { IsSuccessful: true, RawResult: not null })
        {
            // The templates reply wraps its list in an object, so the body is read into
            // TemplatesResponse<T> and only its Templates collection becomes Data.
            var deserialized = await JsonSerializer.DeserializeAsync<TemplatesResponse<T>>(apiResponse.RawResult, cancellationToken: cancellationToken);
            // A null result or a missing Templates list falls through to the exception, so a 200
            // reply can still raise ApiException with StatusCode 200.
            if (deserialized?.Templates != null)
            {
                apiResponse = new ApiResponse<IEnumerable<T>>
                {
                    IsSuccessful = apiResponse.IsSuccessful,
                    StatusCode = apiResponse.StatusCode,
                    RawResult = apiResponse.RawResult,
                    Data = deserialized.Templates
                };
                return apiResponse;
            }
        }

        throw new ApiException
        {
            StatusCode = apiResponse.StatusCode,
            Content = apiResponse.RawResult
        };
    }
}
