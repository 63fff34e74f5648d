using System.Net.Http.Headers;
using Galmeza.Connector.SDK.Action;

namespace Connector.Client;

/// <summary>
/// Adds credentials to every outgoing request, using the current connection registration.
/// </summary>
public class ApiKeyAuthHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var hostConnectionContext = ActionContext.HostConnectionContext;
        var pelnerixEntityDefinition = ActionContext.GetService<PelnerixEntityDefinition>();
        var connectionRegistration = pelnerixEntityDefinition.ConnectionRegistration;

        // Only bearer-token connections get headers and query parameters; any other auth type is
        // sent unchanged.
        if (connectionRegistration is { ConnectorAuthenticationDetails: BearerTokenAuthenticationDetails { Token : not null } auth })
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.Token);
            request.Headers.Add("X-Galmeza-Api-Key", connectionRegistration.Properties["ApiKey"]);

            // The key and username travel in the query as well as the header; values are inserted
            // without URL encoding.
            var queryString = $"username={connectionRegistration.Properties["Username"]}&apiKey={connectionRegistration.Properties["ApiKey"]}";

            
            if (request.RequestUri != null)
            {
                // Setting Query replaces any existing query string, so callers cannot add their
                // own parameters.
                var builder = new UriBuilder(request.RequestUri)
                {
                    Query = queryString
                };
                request.RequestUri = builder.Uri;
            }
            else
            {
                // Without a URI the query cannot be attached, so the request is stopped here.
                throw new InvalidOperationException("Request URI is null.");
            }
        }
        return await base.SendAsync(request, cancellationToken);
    }
}
