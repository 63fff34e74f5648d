using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;
using PELNERIX.Hosting.Client.TokenStorage.Models;
using AcquireLockRequest = Galmeza.Connector.SDK.Client.ConnectivityApi.Models.AcquireLockRequest;
using AcquireLockResponse = Galmeza.Connector.SDK.Client.ConnectivityApi.Models.AcquireLockResponse;
using TokenRequest = Galmeza.Connector.SDK.Client.ConnectivityApi.Models.TokenRequest;

namespace PELNERIX.Hosting.Client.TokenStorage;

/// <summary>
/// Typed HTTP client for the token storage service. Each call wraps status, success flag and the
/// raw body stream; a 423 answer means another holder has the lock.
/// </summary>
public class TokenStorageClient : ITokenStorageClient
{
    private readonly HttpClient _httpClient;

    public TokenStorageClient(HttpClient httpClient, IOptions<TokenStorageOptions> options)
    {
        _httpClient = httpClient;
        _httpClient.BaseAddress = new Uri(options.Value.BaseUrl);
    }

    public async Task<WrappedHttpResponse<OAuthIdentity>> GetAuthCodeIdentity(int appRegistrationId, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.GetAsync($"v1/app-registrations/{appRegistrationId}/identity", cancellationToken).ConfigureAwait(false);
        return new WrappedHttpResponse<OAuthIdentity>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<OAuthIdentity>(cancellationToken).ConfigureAwait(false) : null,
            RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
        };
    }

    public async Task<WrappedHttpResponse<TokenStorageResponse>> GetTokenStorage(int systemId, string hash, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.GetAsync($"v1/systems/{systemId}/tokens/{hash}", cancellationToken).ConfigureAwait(false);
        return await ToTokenStorageResponse(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<WrappedHttpResponse<AcquireLockResponse>> AcquireLock(int systemId, string hash, AcquireLockRequest lockRequest, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.PostAsJsonAsync($"v1/systems/{systemId}/tokens/{hash}/lock", lockRequest, cancellationToken).ConfigureAwait(false);
        return new WrappedHttpResponse<AcquireLockResponse>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = new AcquireLockResponse
            {
                IsLocked = response.StatusCode == global::System.Net.HttpStatusCode.Locked,
                LockSuccessful = response.IsSuccessStatusCode
            },
            RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
        };
    }

    public async Task<WrappedHttpResponse<ReleaseLockResponse>> ReleaseLock(int systemId, string hash, ReleaseLockRequest lockRequest, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.PostAsJsonAsync($"v1/systems/{systemId}/tokens/{hash}/lock/release", lockRequest, cancellationToken).ConfigureAwait(false);
        return new WrappedHttpResponse<ReleaseLockResponse>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = new ReleaseLockResponse
            {
                IsLocked = response.StatusCode == global::System.Net.HttpStatusCode.Locked,
                ReleaseSuccessful = response.IsSuccessStatusCode
            },
            RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
        };
    }

    public async Task<WrappedHttpResponse<TokenStorageResponse>> PersistToken(int systemId, string hash, TokenRequest persistRequest, CancellationToken cancellationToken = default)
    {
        var response = await _httpClient.PutAsJsonAsync($"v1/systems/{systemId}/tokens/{hash}", persistRequest, cancellationToken).ConfigureAwait(false);
        return await ToTokenStorageResponse(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Token is null for 204, 423 or any failure; IsLocked is true only for 423.
    /// </summary>
    private static async Task<WrappedHttpResponse<TokenStorageResponse>> ToTokenStorageResponse(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var hasToken = response.IsSuccessStatusCode && response.StatusCode != global::System.Net.HttpStatusCode.NoContent;
        return new WrappedHttpResponse<TokenStorageResponse>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = new TokenStorageResponse
            {
                IsLocked = response.StatusCode == global::System.Net.HttpStatusCode.Locked,
                Token = hasToken ? await response.Content.ReadFromJsonAsync<JsonDocument>(cancellationToken).ConfigureAwait(false) : null
            },
            RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
        };
    }
}
