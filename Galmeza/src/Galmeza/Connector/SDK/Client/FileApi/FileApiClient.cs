/*
 * Uploads files to a file service as multipart forms and builds retrieval URLs from the tokens it
 * returns. The constructor sets the HttpClient's base address from options, and both other methods
 * build their paths on it. Staging sends the stream, a JSON array holding the workspace id as a
 * tag, and the connector key. It then wraps the status with either the parsed JSON body or the raw
 * error body.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using PELNERIX.Hosting.Client;
using Microsoft.Extensions.Options;
using Galmeza.Connector.SDK.Client.FileApi.Models;

namespace Galmeza.Connector.SDK.Client.FileApi;

public class FileApiClient : IFileApiClient
{
    private readonly HttpClient _httpClient;

    public FileApiClient(HttpClient httpClient, IOptions<FileApiOptions> options)
    {
        // Overwrites the base address on the supplied HttpClient, so a shared client is altered
        // too.
        httpClient.BaseAddress = new Uri(options.Value.BaseUrl);
        _httpClient = httpClient;
    }

    public string CreateLocation(string token)
    {
        // The base address string is joined directly to the relative path, so it needs a trailing
        // slash to form a valid path.
        return $"{_httpClient.BaseAddress}v1/file-pointers/retrieve?token={token}";
    }

    public async Task<WrappedHttpResponse<StagingResponse>> StageFile(Stream content, string filename, string contentType,
        int workspaceId, string connectorKey,
        CancellationToken cancellationToken = default)
    {
        var streamContent = new StreamContent(content);
        // A malformed content type throws FormatException here, before any request is sent.
        streamContent.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
        // Disposing the form also disposes streamContent, and with it the caller's content stream.
        using var formData = new MultipartFormDataContent
        {
            { streamContent, "file", filename },
            { new StringContent(JsonSerializer.Serialize(new[] { workspaceId.ToString() })), "tags" },
            { new StringContent(connectorKey), "connectorKey"}
        };
        // The relative path resolves against BaseAddress, and a base without a trailing slash
        // loses its last segment.
        var response = await _httpClient.PostAsync("v1/file-pointers/stage", formData, cancellationToken);

        // Exactly one of Data and RawContent is set, chosen by the success status.
        return new WrappedHttpResponse<StagingResponse>
        {
            Successful = response.IsSuccessStatusCode,
            StatusCode = (int)response.StatusCode,
            Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<StagingResponse>(cancellationToken)
                .ConfigureAwait(false) : null,
            RawContent = !response.IsSuccessStatusCode ? await response.Content.ReadAsStreamAsync(cancellationToken) : null
        };
    }
}
