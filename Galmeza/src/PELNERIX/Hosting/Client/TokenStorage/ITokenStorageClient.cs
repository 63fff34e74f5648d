/*
 * Reads an auth-code identity by app registration id. For a system id and hash, it also reads
 * stored tokens, acquires and releases a lock, and persists a token. The acquire-lock and token
 * request models come from the connectivity API models through using aliases, while the release
 * and storage models come from the token storage models.
 */
using System.Threading;
using System.Threading.Tasks;
using PELNERIX.Hosting.Client.TokenStorage.Models;
using AcquireLockRequest = Galmeza.Connector.SDK.Client.ConnectivityApi.Models.AcquireLockRequest;
using AcquireLockResponse = Galmeza.Connector.SDK.Client.ConnectivityApi.Models.AcquireLockResponse;
using TokenRequest = Galmeza.Connector.SDK.Client.ConnectivityApi.Models.TokenRequest;

namespace PELNERIX.Hosting.Client.TokenStorage;

public interface ITokenStorageClient
{
    Task<WrappedHttpResponse<OAuthIdentity>> GetAuthCodeIdentity(int appRegistrationId, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<TokenStorageResponse>> GetTokenStorage(int systemId, string hash, CancellationToken cancellationToken = default);
    /// <summary>
    /// AcquireLock, ReleaseLock and PersistToken take the same system id and hash parameters as
    /// GetTokenStorage.
    /// </summary>
    Task<WrappedHttpResponse<AcquireLockResponse>> AcquireLock(int systemId, string hash, AcquireLockRequest lockRequest, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<ReleaseLockResponse>> ReleaseLock(int systemId, string hash, ReleaseLockRequest lockRequest, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<TokenStorageResponse>> PersistToken(int systemId, string hash, TokenRequest persistRequest, CancellationToken cancellationToken = default);
}
