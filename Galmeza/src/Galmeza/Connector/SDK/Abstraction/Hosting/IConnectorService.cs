using System.Threading;
using System.Threading.Tasks;

namespace Galmeza.Connector.SDK.Abstraction.Hosting;

/// <summary>
/// Describes a service that would be run by the connector
/// </summary>
public interface IConnectorService
{
    /// <summary>
    /// The entry point of running the Connector Service from the connector system
    /// </summary>
    Task RunAsync(CancellationToken cancellationToken);
}
