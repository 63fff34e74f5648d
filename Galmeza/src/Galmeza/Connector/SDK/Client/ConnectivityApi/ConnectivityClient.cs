/*
 * Wraps the connectivity API over one HttpClient. Each method sends a single request to a relative
 * route under the configured base URL. It then maps the reply into a WrappedHttpResponse holding
 * the numeric status, a success flag, an optional parsed body and the raw content stream.
 * Non-success statuses come back as data rather than exceptions. Token storage calls report
 * contention through IsLocked, which is set only on 423 Locked. The helpers in
 * TokenStorageExtensions turn those flags into retries, booleans or exceptions.
 */
using PELNERIX.Hosting.Client;
using Microsoft.Extensions.Options;
using System.Net.Http.Json;
using System.Text.Json;
using Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

namespace Galmeza.Connector.SDK.Client.ConnectivityApi;

public class ConnectivityClient : IConnectivityClient
{
    /// <summary>
    /// Shared by every call; its BaseAddress is set once in the constructor, so every route below
    /// is resolved against it.
    /// </summary>
    private readonly HttpClient _client;

    public ConnectivityClient(HttpClient client, IOptions<ConnectivityOptions> connectivityOptions)
    {
        _client = client;
        _client.BaseAddress = new Uri(connectivityOptions.Value.BaseUrl);
    }

    public async Task<WrappedHttpResponse<ConnectionContainer?>> GetConnectorRegistrationConnection(
        int connectorRegistrationId, Guid jobId, CancellationToken cancellationToken = default)
    {
        // Data is parsed only for a 2xx status other than 204 No Content. A 204 or any failure
        // leaves Data null, so callers must check both Successful and Data. RawContent is read
        // after parsing.
        var response = await _client.GetAsync($"v1/connector-registrations/{connectorRegistrationId}/jobs/{jobId}/connection", cancellationToken).ConfigureAwait(false);
        return new WrappedHttpResponse<ConnectionContainer?>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.NoContent ? await response.Content.ReadFromJsonAsync<ConnectionContainer>(cancellationToken).ConfigureAwait(false) : null,
            RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
        };
    }

    /// <inheritdoc cref="IConnectivityClient.GetConnection"/>
    public async Task<WrappedHttpResponse<ConnectionContainer?>> GetConnection(Guid connectionId, CancellationToken cancellationToken = default)
    {
        // Same status-to-result mapping as GetConnectorRegistrationConnection, on the internal
        // route keyed only by the connection id.
        var response = await _client.GetAsync($"v1/internal/connections/{connectionId}", cancellationToken).ConfigureAwait(false);
        return new WrappedHttpResponse<ConnectionContainer?>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = response.IsSuccessStatusCode && response.StatusCode != System.Net.HttpStatusCode.NoContent ? await response.Content.ReadFromJsonAsync<ConnectionContainer>(cancellationToken).ConfigureAwait(false) : null,
            RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
        };
    }

    public async Task<WrappedHttpResponse> UpdateConnectionTest(Guid connectionId, Guid testId, UpdateConnectionTestResult request, CancellationToken cancellationToken = default)
    {
        // PUTs the test result as JSON; the result has no parsed Data, only status, success flag
        // and raw content.
        var response = await _client.PutAsJsonAsync($"v1/connections/{connectionId}/test-results/{testId}", request, cancellationToken).ConfigureAwait(false);
        return new WrappedHttpResponse
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
        };
    }

    /// <inheritdoc cref="IConnectivityClient.GetTokenStorage"/>
    public async Task<WrappedHttpResponse<TokenStorageResponse>> GetTokenStorage(Guid connectionId, CancellationToken cancellationToken = default)
    {
        var response = await _client.GetAsync($"v1/oauth-client-tokens/{connectionId}", cancellationToken).ConfigureAwait(false);
        // Data is always created, even on failure. A 423 gives Successful false, IsLocked true and
        // Token null. A 204 gives Successful true and Token null, meaning nothing is stored. A 200
        // parses the body into Token.
        return new WrappedHttpResponse<TokenStorageResponse>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = new TokenStorageResponse()
            {
                IsLocked = response.StatusCode == System.Net.HttpStatusCode.Locked,
                Token = response.StatusCode == System.Net.HttpStatusCode.NoContent ? null : response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<JsonDocument>(cancellationToken).ConfigureAwait(false) : null
            },
            RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
        };
    }

    /// <inheritdoc cref="IConnectivityClient.AcquireLock"/>
    public async Task<WrappedHttpResponse<AcquireLockResponse>> AcquireLock(Guid connectionId, AcquireLockRequest lockRequest, CancellationToken cancellationToken = default)
    {
        // The outcome comes from the status alone: any 2xx sets LockSuccessful. A 423 sets
        // IsLocked and, being non-2xx, leaves Successful and LockSuccessful false. A 500 leaves
        // both flags false.
        var response = await _client.PostAsJsonAsync($"v1/oauth-client-tokens/{connectionId}/lock", lockRequest, cancellationToken).ConfigureAwait(false);
        return new WrappedHttpResponse<AcquireLockResponse>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = new AcquireLockResponse()
            {
                IsLocked = response.StatusCode == System.Net.HttpStatusCode.Locked,
                LockSuccessful = response.IsSuccessStatusCode,
            },
            RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
        };
    }

    /// <inheritdoc cref="IConnectivityClient.ReleaseLock"/>
    public async Task<WrappedHttpResponse<ReleaseLockResponse>> ReleaseLock(Guid connectionId, ReleaseLockRequest lockRequest, CancellationToken cancellationToken = default)
    {
        // Same status mapping as AcquireLock, on the release route; ReleaseSuccessful mirrors the
        // 2xx check.
        var response = await _client.PostAsJsonAsync($"v1/oauth-client-tokens/{connectionId}/lock/release", lockRequest, cancellationToken).ConfigureAwait(false);
        return new WrappedHttpResponse<ReleaseLockResponse>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = new ReleaseLockResponse()
            {
                IsLocked = response.StatusCode == System.Net.HttpStatusCode.Locked,
                ReleaseSuccessful = response.IsSuccessStatusCode,
            },
            RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
        };
    }

    /// <inheritdoc cref="IConnectivityClient.PatchToken"/>
    public async Task<WrappedHttpResponse<TokenStorageResponse>> PatchToken(Guid connectionId, TokenRequest persistRequest, CancellationToken cancellationToken = default)
    {
        // PATCH on the same route StoreToken PUTs to. Any 2xx parses the body into Token, with no
        // 204 special case unlike GetTokenStorage.
        var response = await _client.PatchAsJsonAsync($"v1/oauth-client-tokens/{connectionId}", persistRequest, cancellationToken).ConfigureAwait(false);
        return new WrappedHttpResponse<TokenStorageResponse>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = new TokenStorageResponse()
            {
                IsLocked = response.StatusCode == System.Net.HttpStatusCode.Locked,
                Token = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<JsonDocument>(cancellationToken).ConfigureAwait(false) : null
            },
            RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
        };
    }

    /// <inheritdoc cref="IConnectivityClient.StoreToken"/>
    public async Task<WrappedHttpResponse<TokenStorageResponse>> StoreToken(Guid connectionId, TokenRequest persistRequest, CancellationToken cancellationToken = default)
    {
        // Same request body, route and status mapping as PatchToken, sent with PUT instead of
        // PATCH.
        var response = await _client.PutAsJsonAsync($"v1/oauth-client-tokens/{connectionId}", persistRequest, cancellationToken).ConfigureAwait(false);
        return new WrappedHttpResponse<TokenStorageResponse>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            Data = new TokenStorageResponse()
            {
                IsLocked = response.StatusCode == System.Net.HttpStatusCode.Locked,
                Token = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<JsonDocument>(cancellationToken).ConfigureAwait(false) : null
            },
            RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
        };
    }
}
