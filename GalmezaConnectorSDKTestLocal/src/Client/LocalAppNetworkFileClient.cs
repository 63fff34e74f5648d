/*
 * Implements the two GetFileStream overloads of IAppNetworkFileClient, keyed by a string or an
 * integer id, so the type can be supplied wherever that interface is required.
 */
using PELNERIX.Hosting.Client.AppNetwork;
using PELNERIX.Hosting.Client;

namespace Galmeza.Connector.SDK.Test.Local.Client;

public class LocalAppNetworkFileClient : IAppNetworkFileClient
{
    public Task<Stream> GetFileStream(string urlPart, string id, CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotImplementedException();
    }

    public Task<Stream> GetFileStream(string urlPart, int id, CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotImplementedException();
    }
}
