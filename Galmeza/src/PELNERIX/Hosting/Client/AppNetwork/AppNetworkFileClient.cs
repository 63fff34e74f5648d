/*
 * Downloads subscriber files from App Network as streams, either by string id or by integer id
 * through the legacy route. The constructor configures the injected HttpClient once with base
 * address, application-key header and no timeout, and both download methods rely on that setup. A
 * non-success status yields null rather than an exception.
 */
using PELNERIX.Hosting.Client.AppNetworkExplorer;
using Microsoft.Extensions.Options;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

#pragma warning disable 1998

namespace PELNERIX.Hosting.Client.AppNetwork;

public class AppNetworkFileClient : IAppNetworkFileClient
{
    private readonly HttpClient _httpClient;
    private readonly IAppNetworkClient _appNetworkClient;
    private readonly IAppNetworkExplorerClient _appNetworkExplorerClient;
    const string ApplicationKey = "X-Application-Key";
    private const string FilesDataObjectPath = "velrilin/files/1/file";
        
    public AppNetworkFileClient(HttpClient client, IOptions<AppNetworkOptions> appNetworkOptions,
        IAppNetworkClient appNetworkClient, IAppNetworkExplorerClient appNetworkExplorerClient)
    {
        _httpClient = client;
        _appNetworkClient = appNetworkClient;
        _appNetworkExplorerClient = appNetworkExplorerClient;
        // With an infinite timeout a large download is never cut off by the HttpClient default of
        // 100 seconds; only the cancellation token can stop it.
        _httpClient.Timeout = Timeout.InfiniteTimeSpan;
        _httpClient.BaseAddress = new Uri(appNetworkOptions.Value.BaseUrl);
        _httpClient.DefaultRequestHeaders.Add(ApplicationKey, appNetworkOptions.Value.ApiKey);
    }
        
    public async Task<Stream> GetFileStream(string urlPart, string id, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.GetAsync("appnetwork/subscribers/" + urlPart + "/files/" + id, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The failed response is disposed here and null returned, so callers must check for
            // null before reading.
            response.Dispose();
            return null;
        }
        // On success the response is left undisposed because the returned stream reads from its
        // content; disposing that stream is left to the caller.
        return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
    }
        
    public async Task<Stream> GetFileStream(string urlPart, int id, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.GetAsync($"appnetwork/subscribers/{urlPart}/files/legacy/{id}", cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            response.Dispose();
            return null;
        }
        return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
    }
}
