/*
 * Static holder for fetching OAuth token data for the current connection. Initialize must be
 * called first: it stores the client and captures the connection ID once. Fetching without it
 * throws InvalidOperationException.
 */
using System.Text.Json;
using PELNERIX.Hosting;
using Galmeza.Connector.SDK.Client.ConnectivityApi;

namespace Galmeza.Connector.SDK.TokenStorage;

public static class TokenStorage
{
    private static IConnectivityClient _connectivityClient;
    private static Guid _connectionId;

    public static void Initialize(IConnectivityClient connectivityClient, IHostConnectionContext hostConnectionContext)
    {
        _connectivityClient = connectivityClient ?? throw new ArgumentNullException(nameof(connectivityClient));

        if (hostConnectionContext == null) throw new ArgumentNullException(nameof(hostConnectionContext));
        _connectionId = hostConnectionContext.GetConnection().ConnectionId;
    }
    public static async Task<T> GetOAuthClientTokenResponse<T>()
    {
        if (_connectivityClient == null)
        {
            throw new InvalidOperationException("TokenStorage is not initialized with an IConnectivityClient.");
        }
        
        // Uses the connection ID captured at initialization; later changes to the host context are
        // not seen.
        var tokenResponse = await _connectivityClient.GetTokenStorage(_connectionId);
        if (tokenResponse.Successful && tokenResponse.Data != null)
        {
            // Serializes the token and deserializes it again to convert it into the caller's type
            // T.
            return JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(tokenResponse.Data.Token));
        }
        // Returns default(T) when the call is unsuccessful or carries no data.
        return default;
    }
}
