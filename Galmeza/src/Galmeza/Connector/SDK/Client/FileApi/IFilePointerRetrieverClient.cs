/*
 * Sends an already built HTTP request and returns the raw response message.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Galmeza.Connector.SDK.Client.FileApi;

public interface IFilePointerRetrieverClient
{
    Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default);
}
