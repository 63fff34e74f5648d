using System;
using System.Threading;
using System.Threading.Tasks;
using PELNERIX.Hosting.Client;
using Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

namespace Galmeza.Connector.SDK.Client.ConnectivityApi;

/// <summary>
/// Client for the connectivity API: connections, test results and tokens, all keyed by connection
/// id.
/// </summary>
public interface IConnectivityClient
{
    /// <summary>
    /// Resolves a connection from a registration id and job id.
    /// </summary>
    Task<WrappedHttpResponse<ConnectionContainer>> GetConnectorRegistrationConnection(int connectorRegistrationId, System.Guid jobId, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<ConnectionContainer>> GetConnection(System.Guid connectionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reports a test outcome against the test id that was passed to the runner.
    /// </summary>
    Task<WrappedHttpResponse> UpdateConnectionTest(Guid connectionId, Guid testId, UpdateConnectionTestResult request, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<TokenStorageResponse>> GetTokenStorage(Guid connectionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Take the lock before patching or storing a token so that concurrent writers do not clash.
    /// </summary>
    Task<WrappedHttpResponse<AcquireLockResponse>> AcquireLock(Guid connectionId, AcquireLockRequest lockRequest, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<ReleaseLockResponse>> ReleaseLock(Guid connectionId, ReleaseLockRequest lockRequest, CancellationToken cancellationToken = default);
    /// <summary>
    /// Patch and Store both take the same request type; they differ only in which endpoint they
    /// call.
    /// </summary>
    Task<WrappedHttpResponse<TokenStorageResponse>> PatchToken(Guid connectionId, TokenRequest persistRequest, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<TokenStorageResponse>> StoreToken(Guid connectionId, TokenRequest persistRequest, CancellationToken cancellationToken = default);    
}
