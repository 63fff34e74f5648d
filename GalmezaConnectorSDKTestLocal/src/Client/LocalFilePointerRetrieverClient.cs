using Galmeza.Connector.SDK.Client.FileApi;

namespace Galmeza.Connector.SDK.Test.Local.Client;

internal class LocalFilePointerRetrieverClient : IFilePointerRetrieverClient
{
    private readonly HttpClient _httpClient;

    public LocalFilePointerRetrieverClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }
    
    public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default)
    {
        if (request.RequestUri == null)
        {
            throw new ArgumentNullException(nameof(request.RequestUri), "Request URI cannot be null.");
        }

        // Only the scheme is compared, so http and https URIs both take the network path.
        if (request.RequestUri.Scheme != Uri.UriSchemeFile)
        {
            return await _httpClient.SendAsync(request, cancellationToken);
        }
        
        // LocalPath turns the file URI into a filesystem path; a missing file yields a 404
        // response instead of an exception.
        if (!File.Exists(request.RequestUri.LocalPath))
        {
            return new HttpResponseMessage
            {
                StatusCode = System.Net.HttpStatusCode.NotFound,
                Content = new StringContent("File not found")
            };
        }
        
        // The file stream is owned by the response content, so disposing the response closes the
        // file.
        return new HttpResponseMessage
        {
            StatusCode = System.Net.HttpStatusCode.OK,
            Content = new StreamContent(File.OpenRead(request.RequestUri.LocalPath))
        };
    }
}
