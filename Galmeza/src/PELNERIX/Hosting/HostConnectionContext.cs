/*
 * Holds the connection container for one run and returns that same instance on each GetConnection
 * call.
 */
using Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

namespace PELNERIX.Hosting;

public class HostConnectionContext : IHostConnectionContext
{
    private readonly ConnectionContainer _connection;

    public HostConnectionContext(ConnectionContainer connection)
    {
        _connection = connection;
    }

    public ConnectionContainer GetConnection()
    {
        return _connection;
    }
}
