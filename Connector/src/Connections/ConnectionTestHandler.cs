/*
 * Reports whether the target system can be reached by running the API client's connection test and
 * turning its outcome into a TestConnectionResult.
 */
using Connector.Client;
using Galmeza.Connector.SDK.Client.ConnectionDefinitions;
using Galmeza.Connector.SDK.Client.Testing;

namespace Connector.Connections;

public class ConnectionTestHandler : IConnectionTestHandler
{
    private readonly ITargetSystemApiClient _apiClient;

    public ConnectionTestHandler(ITargetSystemApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    /// <inheritdoc />
    public async Task<TestConnectionResult> TestConnection()
    {
        try
        {
            // Execute a connection test on the target system of your connector
            await _apiClient.TestConnection();
            return new TestConnectionResult { Success = true, StatusCode = 200, Message = "Connection test successful." };
        }
        catch (Exception e)
        {
            // Only an HttpRequestException, such as the one EnsureSuccessStatusCode raises,
            // carries a status code; any other failure reports 0.
            return new TestConnectionResult
            {
                Success = false,
                StatusCode = (int?)(e as HttpRequestException)?.StatusCode ?? 0,
                Message = "Could not connect to your target system."
            };
        }
    }
}
