#nullable enable
using PELNERIX.Hosting.Client;
using Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

namespace Galmeza.Connector.SDK.Client.ConnectivityApi;

/// <summary>
/// Contract for the connectivity service. Implementations return wrapped responses instead of
/// throwing on HTTP failure codes.
/// </summary>
public interface IConnectivityClient
{
    /// <summary>
    /// GET request to get a connection for a connector registration based on a job id
    /// </summary>
    /// <param name="connectorRegistrationId">Id of the connector registration</param>
    /// <param name="jobId">Id of the job to get the connection for</param>
    Task<WrappedHttpResponse<ConnectionContainer?>> GetConnectorRegistrationConnection(int connectorRegistrationId, Guid jobId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the desired connection from the Integration Core by its Id
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="cancellationToken"></param>
    Task<WrappedHttpResponse<ConnectionContainer?>> GetConnection(Guid connectionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports the outcome of a connection test identified by testId. Only the status and success
    /// flag come back.
    /// </summary>
    Task<WrappedHttpResponse> UpdateConnectionTest(Guid connectionId, Guid testId, UpdateConnectionTestResult result,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets an OAuthClientToken for the connection
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<WrappedHttpResponse<TokenStorageResponse>> GetTokenStorage(Guid connectionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Acquires a distributed lock to prevent simultaneous token refreshes through the Integration Core API
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="lockRequest"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<WrappedHttpResponse<AcquireLockResponse>> AcquireLock(Guid connectionId, AcquireLockRequest lockRequest,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Releases an acquired distributed lock that prevents simultaneous token refreshes through the Integration Core API
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="lockRequest"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<WrappedHttpResponse<ReleaseLockResponse>> ReleaseLock(Guid connectionId, ReleaseLockRequest lockRequest,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates a token in storage through the Integration Core API
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="persistRequest"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<WrappedHttpResponse<TokenStorageResponse>> PatchToken(Guid connectionId, TokenRequest persistRequest,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores a token in storage through the Integration Core API
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="persistRequest"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    Task<WrappedHttpResponse<TokenStorageResponse>> StoreToken(Guid connectionId, TokenRequest persistRequest,
        CancellationToken cancellationToken = default);
}
