namespace PELNERIX.Hosting.Client.AppNetwork;

/// <summary>
/// Downloads files stored in the app network.
/// </summary>
public interface IAppNetworkFileClient
{
    /// <summary>
    /// Get a file's content by its id; null when the file could not be fetched
    /// </summary>
    /// <param name="urlPart">The subscriber path part of the URL</param>
    /// <param name="id">The file id</param>
    /// <param name="cancellationToken">A cancellation token for canceling the operation</param>
    Task<Stream> GetFileStream(string urlPart, string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get a legacy file's content by its numeric id; null when the file could not be fetched
    /// </summary>
    /// <param name="urlPart">The subscriber path part of the URL</param>
    /// <param name="id">The legacy file id</param>
    /// <param name="cancellationToken">A cancellation token for canceling the operation</param>
    Task<Stream> GetFileStream(string urlPart, int id, CancellationToken cancellationToken = default);
}
