/*
 * Attaches a bearer token to each outgoing request using an OAuth2 refresh-token flow. Access and
 * refresh tokens come from the connectivity service's token storage, not from credentials held
 * here. When no token is cached, or a refresh is forced after a 401, InitializeToken first loads
 * the saved token. If a refresh is still needed, it takes a storage lock under a new random key,
 * posts a refresh_token grant through the inner handler, and patches the reply into storage. A
 * semaphore allows one such refresh per handler instance at a time.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using PELNERIX.Hosting;
using Microsoft.Extensions.Logging;
using Galmeza.Connector.SDK.Client.ConnectivityApi;
using Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

namespace Galmeza.Connector.SDK.Client.AuthTypes.DelegatingHandlers;

public class OAuth2CodeFlowHandler : DelegatingHandler
{
    private readonly OAuth2CodeFlowBase _oauth2CodeFlowBase;
    private readonly ILogger<OAuth2CodeFlowHandler> _logger;
    private readonly IConnectivityClient _connectivityClient;
    private string? _token;
    private string? _refreshToken;
    /// <summary>
    /// Replaced with a new Guid on every AcquireLock call; PersistToken and ReleaseLock send
    /// whatever key the latest AcquireLock set.
    /// </summary>
    private string? _lockKey;
    private Guid _connectionId;
    private readonly SemaphoreSlim _tokenSemaphore = new(1, 1);

    public OAuth2CodeFlowHandler(OAuth2CodeFlowBase oauth2CodeFlowBase, IConnectivityClient connectivityClient,
        ILogger<OAuth2CodeFlowHandler> logger, IHostConnectionContext hostConnectionContext)
    {
        _oauth2CodeFlowBase = oauth2CodeFlowBase ?? throw new ArgumentNullException(nameof(oauth2CodeFlowBase));
        _connectivityClient = connectivityClient ?? throw new ArgumentNullException(nameof(connectivityClient));
        _connectionId = hostConnectionContext.GetConnection().ConnectionId;
        _logger = logger;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        await InitializeToken(request, cancellationToken);

        var response = await base.SendAsync(request, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // On a 401 the response is disposed, a refresh is forced, and the same request is sent
            // once more. A second 401 is returned as it is.
            response.Dispose();
            await InitializeToken(request, cancellationToken, true);

            return await base.SendAsync(request, cancellationToken);
        }

        return response;
    }

    /// <summary>
    /// Always sets the request's Authorization header. Only when no token is cached, or
    /// forceRefresh is set, does it take the semaphore and consult storage or the refresh endpoint.
    /// </summary>
    public async Task InitializeToken(HttpRequestMessage request, CancellationToken cancellationToken,
        bool forceRefresh = false)
    {
        if (string.IsNullOrEmpty(_token) || forceRefresh)
        {
            var previousToken = _token;

            await _tokenSemaphore.WaitAsync(cancellationToken);

            // Check whether while waiting for lock, another thread acquired a new token in the meantime
            if (previousToken != _token)
            {
                // This early exit releases the semaphore itself because it comes before the
                // try/finally that would otherwise do so.
                _tokenSemaphore.Release();
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", _token);
                return;
            }

            try
            {
                // The saved token is read even on a forced refresh. Reading it also loads the
                // refresh token that GetRefreshTokenRequest sends.
                await GetSavedToken();

                if (_token is null || forceRefresh)
                {
                    var gotLock = await AcquireLock();
                    // The refresh runs only with the lock held. When AcquireLock returns false, it
                    // has already reloaded the saved token instead.
                    if (gotLock && (_token is null || forceRefresh))
                    {
                        using var refreshRequest = GetRefreshTokenRequest();

                        using var response = await base.SendAsync(refreshRequest, cancellationToken);
                        // A non-success refresh response throws here. The catch below then
                        // releases the storage lock before rethrowing.
                        response.EnsureSuccessStatusCode();

                        var responseString = await response.Content.ReadAsStringAsync(cancellationToken);
                        await PersistToken(responseString);
                    }
                }
            }
            catch (Exception)
            {
                await ReleaseLock();
                throw;
            }
            finally
            {
                _tokenSemaphore.Release();
            }
        }

        request.Headers.Authorization =
            new AuthenticationHeaderValue("Bearer", _token);
    }

    private async Task PersistToken(string tokenString)
    {
        var updateResponse = await _connectivityClient.PatchToken(_connectionId,
            new TokenRequest
            {
                LockKey = _lockKey,
                TokenResponse = JsonDocument.Parse(tokenString)
            });

        // A null Data payload is taken as a failed storage call and throws with the status code.
        if (updateResponse.Data is null)
        {
            throw new Exception($"Token Storage API returned a failed response {updateResponse.StatusCode}");
        }

        // When IsLocked is false, a 400 status is logged with the raw body and throws; any other
        // status adopts the token the service returned. When IsLocked is true, the saved token is
        // reloaded instead.
        if (updateResponse.Data.IsLocked is false)
        {
            if (updateResponse.StatusCode == 400)
            {
                var message = await new StreamReader(updateResponse.RawContent).ReadToEndAsync();
                _logger.LogError("OAuth Token Persistence failed. Response Message: " + message);
                throw new Exception("OAuth Token Persistence failed.");
            }

            SetInternalToken(updateResponse.Data.Token);
        }
        else
        {
            await GetSavedToken();
        }
    }

    private async Task<bool> AcquireLock()
    {
        _lockKey = Guid.NewGuid().ToString();
        var response = await _connectivityClient.AcquireLock(_connectionId,
            new AcquireLockRequest
            {
                LockKey = _lockKey
            });

        // A missing Data payload is taken as a service failure and throws with the status code.
        if (response.Data is null)
        {
            throw new Exception($"Token Storage API returned a failed response {response.StatusCode}");
        }

        // Another holder has the lock, or the service failed to grant it: this picks up the saved
        // token and reports that no refresh should be done.
        if (response.Data.IsLocked || !response.Successful)
        {
            await GetSavedToken();
            return false;
        }

        return true;
    }

    private async Task ReleaseLock()
    {
        await _connectivityClient.ReleaseLock(_connectionId, new ReleaseLockRequest { LockKey = _lockKey });
    }

    private async Task GetSavedToken()
    {
        // A null reply leaves both _token and _refreshToken unchanged.
        var storedTokenResponse = await _connectivityClient.GetToken(_connectionId);
        if (storedTokenResponse is not null)
        {
            SetInternalToken(storedTokenResponse);
        }
    }

    /// <summary>
    /// Both access_token and refresh_token are required, and a missing one is logged and throws. If
    /// only refresh_token is missing, _token has already been overwritten before the throw.
    /// </summary>
    private void SetInternalToken(JsonDocument tokenResponse)
    {
        if (!tokenResponse.RootElement.TryGetNestedProperty("access_token", out var accessTokenElement))
        {
            _logger.LogError("OAuth Token Response did not contain an 'access_token' property. Token Response Content: " + tokenResponse.RootElement.ToString());
            throw new Exception("OAuth Token Response did not contain an 'access_token' property.");
        }

        _token = accessTokenElement.ToString();

        if (!tokenResponse.RootElement.TryGetNestedProperty("refresh_token", out var refreshTokenElement))
        {
            _logger.LogError("OAuth Token Response did not contain an 'refresh_token' property.");
            throw new Exception("OAuth Token Response did not contain an 'refresh_token' property.");
        }
        
        _refreshToken = refreshTokenElement.ToString();
    }

    private HttpRequestMessage GetRefreshTokenRequest()
    {
        // Builds a form-encoded refresh_token grant posted to RefreshUrl. The client id and secret
        // go in the body only for ClientCredentialsInBody. Every other value, including unknown
        // ones through default, sends a Basic header holding base64 of UTF-8 "id:secret".
        var request = new HttpRequestMessage(HttpMethod.Post, _oauth2CodeFlowBase.RefreshUrl);
        var formDataList = new List<KeyValuePair<string, string>>
        {
            new("grant_type", "refresh_token"),
            new("refresh_token", _refreshToken)
        };

        switch (_oauth2CodeFlowBase.ClientAuthentication)
        {
            case ClientAuthentication.BasicAuthHeader:
            default:
                var headerValue =
                    $"{_oauth2CodeFlowBase.ClientId}:{_oauth2CodeFlowBase.ClientSecret}";
                var base64HeaderValue = Convert.ToBase64String(Encoding.UTF8.GetBytes(headerValue));
                // Any earlier Authorization value is removed before the Basic value is added.
                request.Headers.Remove("Authorization");
                request.Headers.Add("Authorization", "Basic " + base64HeaderValue);
                break;
            case ClientAuthentication.ClientCredentialsInBody:
                formDataList.Add(new KeyValuePair<string, string>("client_id",
                    _oauth2CodeFlowBase.ClientId));
                formDataList.Add(new KeyValuePair<string, string>("client_secret",
                    _oauth2CodeFlowBase.ClientSecret));
                break;
        }

        request.Content = new FormUrlEncodedContent(formDataList);

        return request;
    }
}
