/*
 * Wraps an injected HttpClient so file pointer requests go through one interface method that
 * returns as soon as the response headers arrive.
 */
namespace Galmeza.Connector.SDK.Client.FileApi;

internal class FilePointerRetrieverClient : IFilePointerRetrieverClient
{
    private readonly HttpClient _httpClient;

    public FilePointerRetrieverClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
    {
        // With ResponseHeadersRead the body is not buffered first, so callers must dispose the
        // response or read its stream.
        return _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }
}
