using System.Net.Http.Json;

namespace Connector.Client;

public partial class ApiClient
{
    private readonly HttpClient _httpClient;

    /// <summary>
    /// The client's base address is set at registration (the connection's BaseUrl), so the
    /// relative urls of the calls resolve against it.
    /// </summary>
    public ApiClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Sends one request; a non-null body goes as JSON. The response is returned whatever its
    /// status, so each call decides what counts as success.
    /// </summary>
    private async Task<HttpResponseMessage> SendRequest(HttpMethod method, string relativeUrl, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, relativeUrl);
        if (body != null)
        {
            request.Content = JsonContent.Create(body);
        }

        return await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
    }
}
