using Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

namespace PELNERIX.Hosting;

/// <summary>
/// Container that provides Connection information
/// </summary>
public interface IHostConnectionContext
{
    /// <summary>
    /// Get the connection object
    /// </summary>
    /// <returns></returns>
    ConnectionContainer GetConnection();
}
