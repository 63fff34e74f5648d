using System.Text;
using PELNERIX.Hosting.Client;
using Galmeza.Connector.SDK.Client.FileApi;
using Galmeza.Connector.SDK.Client.FileApi.Models;

namespace Galmeza.Connector.SDK.Test.Local.Client;

internal class LocalFileApiClient : IFileApiClient
{
    /// <summary>
    /// All instances compute the same folder path, so staged files are shared between instances and
    /// remain after the process ends.
    /// </summary>
    private readonly string _stagedFilesDirectory = System.IO.Path.Join(Path.GetTempPath(), "app-galmeza-file-pointers");

    public LocalFileApiClient()
    {
        Directory.CreateDirectory(_stagedFilesDirectory);
    }
    
    public string CreateLocation(string token)
    {
        return "file://" + Path.Combine(_stagedFilesDirectory, token);
    }

    public async Task<WrappedHttpResponse<StagingResponse>> StageFile(Stream content, string filename, string contentType, int workspaceId, string connectorKey,
        CancellationToken cancellationToken = new CancellationToken())
    {
        try
        {
            // The folder is created again on every stage, so staging still works if the folder was
            // removed after construction.
            Directory.CreateDirectory(_stagedFilesDirectory);
            var token = Guid.NewGuid().ToString();
            var filePath = Path.Combine(_stagedFilesDirectory, token);
            // FileMode.Create would overwrite an existing file, and FileShare.None blocks other
            // readers until the copy finishes.
            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // The copy starts at the stream's current position, so content already read before
                // this call is not staged.
                await content.CopyToAsync(fileStream, cancellationToken);
            }
            return new WrappedHttpResponse<StagingResponse>
            {
                Successful = true,
                StatusCode = 200,
                Data = new() { Token = token, Size = new FileInfo(filePath).Length }
            };
        }
        catch (Exception e)
        {
            // Any exception becomes a 500 response that carries the exception message as UTF-8
            // bytes instead of being rethrown.
            return new WrappedHttpResponse<StagingResponse>
            {
                Successful = false,
                StatusCode = 500,
                RawContent = new MemoryStream(Encoding.UTF8.GetBytes(e.Message))
                
            };
        }
    }
}
