using Connector.Connections;

namespace Connector.Client;

/// <summary>
/// Adds the credentials of the active API-key connection to every outgoing request.
/// </summary>
public class ApiKeyAuthHandler : DelegatingHandler
{
    private readonly ApiKeyAuth _apiKeyAuth;

    public ApiKeyAuthHandler(ApiKeyAuth apiKeyAuth)
    {
        _apiKeyAuth = apiKeyAuth;
    }

    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        request.Headers.Add("X-Galmeza-Api-Key", _apiKeyAuth.ApiKey);

        // The key and username travel in the query as well as the header; values are inserted
        // without URL encoding.
        var queryString = $"username={_apiKeyAuth.Username}&apiKey={_apiKeyAuth.ApiKey}";

        if (request.RequestUri != null)
        {
            // The parameters are added to any query the caller set, such as get-by-day's hash.
            var builder = new UriBuilder(request.RequestUri);
            builder.Query = string.IsNullOrEmpty(builder.Query) ? queryString : $"{builder.Query.TrimStart('?')}&{queryString}";
            request.RequestUri = builder.Uri;
        }
        else
        {
            // Without a URI the query cannot be attached, so the request is stopped here.
            throw new InvalidOperationException("Request URI is null.");
        }
        return await base.SendAsync(request, cancellationToken);
    }
}
