using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PELNERIX.Hosting.Client;
using Galmeza.Connector.SDK.Client.FileApi.Models;

namespace Galmeza.Connector.SDK.Client.FileApi;

/// <summary>
/// File upload client.
/// </summary>
public interface IFileApiClient
{
    /// <summary>
    ///     Creates the file upload location.
    /// </summary>
    /// <param name="token">token.</param>
    /// <returns>Returns location</returns>
    public string CreateLocation(string token);




    /// <summary>
    /// Stages a file for processing by the connector.
    /// </summary>
    /// <param name="content">The file content as a stream.</param>
    /// <param name="filename">The name of the file being uploaded.</param>
    /// <param name="contentType">The MIME type of the file.</param>
    /// <param name="workspaceId">The workspace identifier to associate with the upload.</param>
    /// <param name="connectorKey">The identifier for the connector handling the file.</param>
    /// <param name="cancellationToken">A cancellation token to cancel the operation if needed.</param>
    /// <returns>
    /// A <see cref="WrappedHttpResponse{StagingResponse}"/> containing the API response with staging details or error information.
    /// </returns>
    Task<WrappedHttpResponse<StagingResponse>> StageFile(Stream content, string filename, string contentType, int workspaceId, string connectorKey, CancellationToken cancellationToken = default);
}
