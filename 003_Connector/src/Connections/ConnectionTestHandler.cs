using Connector.Client;
using Galmeza.Connector.SDK.Action;
using Galmeza.Connector.SDK.Client.ConnectionDefinitions;
using Galmeza.Connector.SDK.Client.Testing;

namespace Connector.Connections;

/// <summary>
/// Reports connection health by calling the templates endpoint through the configured client.
/// </summary>
public class ConnectionTestHandler : IConnectionTestHandler
{
    /// <inheritdoc />
    public async Task<TestConnectionResult> TestConnection()
    {
        var apiClient = ActionContext.GetService<ITargetSystemApiClient>();

        try
        {
            // Execute a connection test on the target system of your connector
            await apiClient.TestConnection();
            return TestConnectionResult.Success("Connection test successful.");
        }
        catch (Exception e)
        {
            // Any failure, including a non-success status from EnsureSuccessStatusCode, becomes a
            // failed test instead of an exception.
            return TestConnectionResult.Failure(e).WithErrorMessage("Could not connect to your target system.");
        }
    }
}
