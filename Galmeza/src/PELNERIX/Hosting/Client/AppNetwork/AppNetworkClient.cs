/*
 * Calls App Network's REST API for cache writes, cache change sessions, queued actions and
 * data-object lookup, all over one injected HttpClient whose base address and application-key
 * header the constructor sets once. Most write calls serialize their payload with Newtonsoft or
 * System.Text.Json, chosen per call by useNewtonsoft. Methods returning HttpResponseMessage hand
 * back the reply unread, so a non-success status does not throw and the caller must check it. The
 * rest build a WrappedHttpResponse holding the status code, the success flag, the body
 * deserialized only on success, and a fresh stream over the raw body bytes. PostChangesToSession
 * and CloseChangeSession take the SessionId that CreateChangeSession returns.
 */
using PELNERIX.Hosting.Action;
using PELNERIX.Hosting.CacheWriter;
using PELNERIX.Hosting.Client.AppNetwork.Models;
using PELNERIX.Hosting.SystemInterface;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Mime;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace PELNERIX.Hosting.Client.AppNetwork;

public class AppNetworkClient : IAppNetworkClient
{
    private readonly HttpClient _httpClient;
    const string ApplicationKey = "X-Application-Key";
    /// <summary>
    /// Used only to read response bodies, with camel-case names and enum names accepted as strings;
    /// request bodies sent through JsonSerializer.Serialize use default options, so they keep the
    /// payload's own property names and numeric enums.
    /// </summary>
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    private readonly IOptions<AppNetworkOptions> _appNetworkOptions;

    public AppNetworkClient(HttpClient client, IOptions<AppNetworkOptions> appNetworkOptions)
    {
        _httpClient = client;
        // Relative routes such as "appnetwork/actions/{id}" resolve against BaseUrl by URI rules,
        // so BaseUrl needs a trailing slash to keep its path: a base of ".../api/" gives
        // ".../api/appnetwork/...", while ".../api" drops the "api" segment and gives
        // ".../appnetwork/...".
        _httpClient.BaseAddress = new Uri(appNetworkOptions.Value.BaseUrl);
        _httpClient.DefaultRequestHeaders.Add(ApplicationKey, appNetworkOptions.Value.ApiKey);
        _jsonSerializerOptions = new JsonSerializerOptions
        {
            Converters = { new JsonStringEnumConverter() },
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };
        // Kept so GetDataObjectByPath can read UseV2 and V2BaseUrl at call time.
        _appNetworkOptions = appNetworkOptions;
    }

    /// <summary>
    /// PUTs the payload over the cache record with this Guid id, under the subscriber slug and data
    /// object path, and returns the reply unread.
    /// </summary>
    public async Task<HttpResponseMessage> UpdateCacheRecord(
        string subscriberUrlPart,
        string dataObjectPath,
        Guid cosmosId,
        object payload, bool useNewtonsoft = false, CancellationToken cancellationToken = default)
    {
        // Newtonsoft honours its own attributes such as JsonProperty and System.Text.Json honours
        // JsonPropertyName, so the flag decides which set of payload attributes shapes the body;
        // neither branch applies _jsonSerializerOptions.
        var requestBodyString = useNewtonsoft
            ? Newtonsoft.Json.JsonConvert.SerializeObject(payload)
            : JsonSerializer.Serialize(payload);

        return await _httpClient.PutAsync(
                $"appnetwork/subscribers/{subscriberUrlPart}/{dataObjectPath}/cache/{cosmosId}",
                new StringContent(requestBodyString, Encoding.UTF8, "application/json"), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Addresses the record by a key name and value placed into the path as given, e.g. key "code"
    /// and keyValue "A1" give ".../cache/code/A1"; otherwise it matches the Guid overload.
    /// </summary>
    public async Task<HttpResponseMessage> UpdateCacheRecord(
        string subscriberUrlPart,
        string dataObjectPath,
        string key, string keyValue,
        object payload, bool useNewtonsoft = false, CancellationToken cancellationToken = default)
    {
        var requestBodyString = useNewtonsoft
            ? Newtonsoft.Json.JsonConvert.SerializeObject(payload)
            : JsonSerializer.Serialize(payload);

        return await _httpClient.PutAsync(
                $"appnetwork/subscribers/{subscriberUrlPart}/{dataObjectPath}/cache/{key}/{keyValue}",
                new StringContent(requestBodyString, Encoding.UTF8, "application/json"), cancellationToken)
            .ConfigureAwait(false);
    }
            
    // Cache Writer
    public async Task<HttpResponseMessage> CreateCacheRecord(string subscriberUrlPart, string dataObjectPath,
        object payload, bool useNewtonsoft = false, CancellationToken cancellationToken = default)
    {
        var requestBodyString = useNewtonsoft
            ? Newtonsoft.Json.JsonConvert.SerializeObject(payload)
            : JsonSerializer.Serialize(payload);
        // Posts to the cache collection route, with no record id in the path, unlike the two
        // UpdateCacheRecord overloads.
        return await _httpClient.PostAsync($"appnetwork/subscribers/{subscriberUrlPart}/{dataObjectPath}/cache",
                new StringContent(requestBodyString, Encoding.UTF8, "application/json"), cancellationToken)
            .ConfigureAwait(false);
    }
            
    /// <summary>
    /// Sends a batch of SyncOperation items for one data object in a single PUT to a route built
    /// from the four DataObjectPath parts, with the origin enum cast to its integer value in the
    /// "origin" query parameter.
    /// </summary>
    public async Task<HttpResponseMessage> SyncChanges(string subscriberUrl,
        DataObjectPath dataObjectPath,
        IEnumerable<SyncOperation> syncOperations,
        OperationOrigin operationOrigin = OperationOrigin.PartnerApp,
        bool useNewtonsoft = false,
        CancellationToken cancellationToken = default)
    {
        // Newtonsoft output is built as one string and sent as StringContent, so no stream is
        // needed on this branch.
        if (useNewtonsoft)
        {
            var requestBodyString = Newtonsoft.Json.JsonConvert.SerializeObject(syncOperations);
            return await _httpClient.PutAsync(
                    $"appnetwork/subscribers/{subscriberUrl}/{dataObjectPath.PartnerSystemCode}/{dataObjectPath.SystemInterfaceCode}/{dataObjectPath.SystemInterfaceVersion}/data/{dataObjectPath.DataObjectCode}/cache/sync?origin={(int)operationOrigin}",
                    new StringContent(requestBodyString, Encoding.UTF8, "application/json"), cancellationToken)
                .ConfigureAwait(false);
        }

        // The System.Text.Json branch serializes into a memory stream and rewinds it to position
        // 0, because StreamContent sends from the stream's current position and would otherwise
        // send an empty body.
        var memoryStream = new MemoryStream();
        await JsonSerializer.SerializeAsync(memoryStream, syncOperations, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        memoryStream.Seek(0, SeekOrigin.Begin);
        var requestMessage = new HttpRequestMessage(HttpMethod.Put,
            $"appnetwork/subscribers/{subscriberUrl}/{dataObjectPath.PartnerSystemCode}/{dataObjectPath.SystemInterfaceCode}/{dataObjectPath.SystemInterfaceVersion}/data/{dataObjectPath.DataObjectCode}/cache/sync?origin={(int)operationOrigin}");
        // using var disposes the content, and with it the memory stream, only when the method
        // exits, which is after the awaited SendAsync has finished with them.
        using var requestStream = new StreamContent(memoryStream);
        requestMessage.Content = requestStream;
        // StreamContent sets no content type of its own, so it is set here for the server to parse
        // the body as JSON.
        requestMessage.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

        return await _httpClient.SendAsync(requestMessage, cancellationToken).ConfigureAwait(false);
    }

    public async Task<WrappedHttpResponse<QueuedAction>> GetQueuedAction(
        Guid actionInstanceId,
        CancellationToken cancellationToken = default)
    {
        var response = await _httpClient
            .GetAsync($"appnetwork/actions/{actionInstanceId}", cancellationToken)
            .ConfigureAwait(false);

        // Data is only read on success. The JSON read disposes the content's stream, so RawContent
        // is a new stream over the buffered body bytes.
        return new WrappedHttpResponse<QueuedAction>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<QueuedAction>(_jsonSerializerOptions, cancellationToken).ConfigureAwait(false)
                : null,
            RawContent = new MemoryStream(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false))
        };
    }

    /// <summary>
    /// Reads every queued action under actionPath for the subscriber slug, with no limit in the
    /// query, unlike SubscriberHasQueuedActions.
    /// </summary>
    public async Task<WrappedHttpResponse<QueuedActions>> GetQueuedActions(
        string urlPart,
        string actionPath,
        CancellationToken cancellationToken = default)
    {
        var response = await _httpClient
            .GetAsync($"appnetwork/subscribers/{urlPart}/{actionPath}/actions/queued", cancellationToken)
            .ConfigureAwait(false);

        // On a failed status Data stays null but RawContent still holds the error body, where
        // callers can read the server's reason.
        return new WrappedHttpResponse<QueuedActions>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<QueuedActions>(_jsonSerializerOptions, cancellationToken).ConfigureAwait(false)
                : null,
            RawContent = new MemoryStream(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false))
        };
    }

    /// <summary>
    /// Requests at most one queued action (limit=1) and reduces the reply to whether any came back.
    /// Data is false on a failed status or a null body; e.g. a 200 whose list is empty gives
    /// Successful true and Data false, and one item gives Data true.
    /// </summary>
    public async Task<WrappedHttpResponse<bool>> SubscriberHasQueuedActions(
        string urlPart, string partnerCode, string module, string version,
        CancellationToken cancellationToken = default)
    {
        var rawResponse = await _httpClient
            .GetAsync(
                $"appnetwork/subscribers/{urlPart}/{partnerCode}/{module}/{version}/actions/queued?limit=1",
                cancellationToken)
            .ConfigureAwait(false);
            
        var response = new WrappedHttpResponse<QueuedActions>
        {
            StatusCode = (int)rawResponse.StatusCode,
            Successful = rawResponse.IsSuccessStatusCode,
            Data = rawResponse.IsSuccessStatusCode
                ? await rawResponse.Content.ReadFromJsonAsync<QueuedActions>(_jsonSerializerOptions, cancellationToken).ConfigureAwait(false)
                : null,
            RawContent = new MemoryStream(await rawResponse.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false))
        };

        // Status, success flag and the raw body stream are copied from the intermediate wrapper,
        // so callers still see the server's body on failure.
        return new WrappedHttpResponse<bool>
        {
            StatusCode = response.StatusCode,
            Successful = response.Successful,
            Data = response.Successful && response.Data != null
                ? response.Data.Data.Any()
                : false,
            RawContent = response.RawContent
        };
    }

    /// <summary>
    /// Reports an action's outcome with a PUT on its instance id, attaching the runner job id as a
    /// header on the body content. The query is added only when skipSchemaValidation is true, and a
    /// bool formats as "True", giving "?skipSchemaValidation=True"; false adds nothing. Here
    /// useNewtonsoft has no default.
    /// </summary>
    public async Task<HttpResponseMessage> CloseoutAction(Guid actionInstanceId, object outcome, string jobId,
        bool useNewtonsoft, bool skipSchemaValidation = false, CancellationToken cancellationToken = default)
    {
        string skipSchemaValidationQueryParameter =
            skipSchemaValidation == true ? $"?skipSchemaValidation={skipSchemaValidation}" : "";
        // The two branches differ only in the serializer used for the outcome.
        if (useNewtonsoft)
        {
            var requestBodyString = Newtonsoft.Json.JsonConvert.SerializeObject(outcome);
            var requestContent =
                new StringContent(requestBodyString, Encoding.UTF8, MediaTypeNames.Application.Json);
            requestContent.Headers.Add("x-context-service-runner-job-id", jobId);
            return await _httpClient
                .PutAsync($"appnetwork/actions/{actionInstanceId}{skipSchemaValidationQueryParameter}", requestContent,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        else
        {
            var requestBodyString = JsonSerializer.Serialize(outcome);
            var requestContent =
                new StringContent(requestBodyString, Encoding.UTF8, MediaTypeNames.Application.Json);
            requestContent.Headers.Add("x-context-service-runner-job-id", jobId);
            return await _httpClient
                .PutAsync($"appnetwork/actions/{actionInstanceId}{skipSchemaValidationQueryParameter}", requestContent,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }

    public async Task<WrappedHttpResponse<QueueActionResponse>> QueueAction(
        string urlPart, ActionPath actionPath, object input, bool useNewtonsoft = false,
        CancellationToken cancellationToken = default)
    {
        // Built from the five ActionPath parts, ending
        // ".../data/{DataObjectCode}/actions/{ActionCode}"; both branches below differ only in the
        // serializer, and the reply is read as QueueActionResponse on success.
        var requestUrl =
            $"appnetwork/subscribers/{urlPart}/{actionPath.PartnerSystemCode}/{actionPath.SystemInterfaceCode}/{actionPath.SystemInterfaceVersion}/data/{actionPath.DataObjectCode}/actions/{actionPath.ActionCode}";
        HttpResponseMessage response;

        if (useNewtonsoft)
        {
            var requestBodyString = Newtonsoft.Json.JsonConvert.SerializeObject(input);

            var requestContent =
                new StringContent(requestBodyString, Encoding.UTF8, MediaTypeNames.Application.Json);


            response = await _httpClient
                .PostAsync(requestUrl, requestContent, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            var requestBodyString = JsonSerializer.Serialize(input);

            var requestContent =
                new StringContent(requestBodyString, Encoding.UTF8, MediaTypeNames.Application.Json);

            response = await _httpClient
                .PostAsync(requestUrl, requestContent, cancellationToken).ConfigureAwait(false);
        }

        return new WrappedHttpResponse<QueueActionResponse>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<QueueActionResponse>(_jsonSerializerOptions, cancellationToken).ConfigureAwait(false)
                : null,
            RawContent = new MemoryStream(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false))
        };
    }

    public async Task<WrappedHttpResponse<DataObject>> GetDataObjectByPath(string dataObjectPath, CancellationToken cancellationToken = default)
    {
        HttpResponseMessage response;
        // With UseV2 true the request uses an absolute URL, which HttpClient sends as is, ignoring
        // BaseAddress but still adding the default key header; the parts are joined by plain
        // concatenation, so V2BaseUrl must end with a slash, e.g. ".../" + "v2/appnetwork/" +
        // path. Otherwise the relative route resolves against BaseUrl. Both forms pass
        // excludeSchema=true.
        if (_appNetworkOptions?.Value.UseV2 == true)
        {
            var request = new HttpRequestMessage(HttpMethod.Get,
                _appNetworkOptions.Value.V2BaseUrl + "v2/appnetwork/" + dataObjectPath + "?excludeSchema=true");
            response = await _httpClient.SendAsync(request, cancellationToken);
        }
        else
        {
            response = await _httpClient.GetAsync("appnetwork/" + dataObjectPath + "?excludeSchema=true", cancellationToken)
                .ConfigureAwait(false);
        }

        return new WrappedHttpResponse<DataObject>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<DataObject>(_jsonSerializerOptions, cancellationToken).ConfigureAwait(false)
                : null,
            RawContent = new MemoryStream(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false))
        };
    }

    /// <summary>
    /// Posts with no body; the SessionId in the reply is the id the session change and close calls
    /// expect.
    /// </summary>
    public async Task<WrappedHttpResponse<CreateChangeSessionResponse>> CreateChangeSession(
        string subscriberUrlPart, string dataObjectPath,
        CancellationToken cancellationToken = default)
    {
        var response = await _httpClient
            .PostAsync($"appnetwork/subscribers/{subscriberUrlPart}/{dataObjectPath}/cache/sessions", null, cancellationToken)
            .ConfigureAwait(false);

        return new WrappedHttpResponse<CreateChangeSessionResponse>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<CreateChangeSessionResponse>(_jsonSerializerOptions, cancellationToken).ConfigureAwait(false)
                : null,
            RawContent = new MemoryStream(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false))
        };
    }

    /// <summary>
    /// Closing the session answers with the cache entries that no posted change matched, that is
    /// the records to delete.
    /// </summary>
    public async Task<WrappedHttpResponse<PaginatedResponse<JsonDocument>>> CloseChangeSession(
        string subscriberUrlPart, string dataObjectPath, Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        var response = await _httpClient
            .PostAsync($"appnetwork/subscribers/{subscriberUrlPart}/{dataObjectPath}/cache/sessions/{sessionId}/close", null, cancellationToken)
            .ConfigureAwait(false);

        // On success each item is kept as a raw JsonDocument, so callers read each record's fields
        // themselves.
        return new WrappedHttpResponse<PaginatedResponse<JsonDocument>>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<PaginatedResponse<JsonDocument>>(_jsonSerializerOptions, cancellationToken).ConfigureAwait(false)
                : null,
            RawContent = new MemoryStream(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false))
        };
    }

    /// <summary>
    /// The changes are serialized by PostAsJsonAsync with System.Text.Json web defaults, which give
    /// camel-case names, and no useNewtonsoft switch is offered; the reply is read as a list of
    /// DetectedChange.
    /// </summary>
    public async Task<WrappedHttpResponse<List<DetectedChange>>> PostChangesToSession(
        string subscriberUrl, string dataObjectPath, Guid sessionId, IEnumerable<SessionChange> changes,
        CancellationToken cancellationToken = default)
    {
        var response = await _httpClient
            .PostAsJsonAsync($"appnetwork/subscribers/{subscriberUrl}/{dataObjectPath}/cache/sessions/{sessionId}/changes", changes, cancellationToken)
            .ConfigureAwait(false);

        return new WrappedHttpResponse<List<DetectedChange>>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = response.IsSuccessStatusCode
                ? await response.Content.ReadFromJsonAsync<List<DetectedChange>>(_jsonSerializerOptions, cancellationToken).ConfigureAwait(false)
                : null,
            RawContent = new MemoryStream(await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false))
        };
    }

    /// <summary>
    /// Posts an anonymous body, serialized under the same web defaults as {"actionPath": ...,
    /// "subscriberId": ...}, to the dequeue route for jobId, and returns the reply unread for the
    /// caller to deserialize.
    /// </summary>
    public async Task<HttpResponseMessage> GetNextActionInstance(
        string actionPath, int subscriberId,
        Guid jobId,
        CancellationToken cancellationToken = default)
    {
        return await _httpClient.PostAsJsonAsync($"appnetwork/actions/dequeue/{jobId}",
            new
            {
                actionPath,
                subscriberId
            }, cancellationToken).ConfigureAwait(false);
    }
}
