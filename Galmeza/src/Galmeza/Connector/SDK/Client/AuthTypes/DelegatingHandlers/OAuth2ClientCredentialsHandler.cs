/*
 * Attaches an OAuth2 client-credentials bearer token to each request sent through this delegating
 * handler. The token is fetched lazily and fetched again once if a response comes back 401
 * Unauthorized. The token sits in _token, is shared by all requests on one handler instance, and
 * is fetched by only one caller at a time under a semaphore. When UseTokenStorage is set, the
 * token is first read from the connectivity service. A new one is requested from the token
 * endpoint only while this instance holds a distributed lock, and the full response is then stored
 * for other instances.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using PELNERIX.Hosting;
using Microsoft.Extensions.Logging;
using Galmeza.Connector.SDK.Client.ConnectivityApi;
using Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

namespace Galmeza.Connector.SDK.Client.AuthTypes.DelegatingHandlers;

public class OAuth2ClientCredentialsHandler : DelegatingHandler
{
    private readonly OAuth2ClientCredentialsBase _oAuth2ClientCredentialsBase;
    private readonly ILogger<OAuth2ClientCredentialsHandler> _logger;
    private readonly IConnectivityClient _connectivityClient;
    private readonly Guid _connectionId;
    /// <summary>
    /// Random key made once per instance. It marks this handler as holder of the distributed token
    /// lock and is sent again to release that lock and to persist the token.
    /// </summary>
    private readonly string _distributedLockKey;
    /// <summary>
    /// Cached access token; null or empty means the next send must fetch one. It is written only
    /// while _tokenSemaphore is held, but the fast path reads it without the semaphore.
    /// </summary>
    private string? _token;
    private readonly SemaphoreSlim _tokenSemaphore = new(1, 1);

    public OAuth2ClientCredentialsHandler(OAuth2ClientCredentialsBase oAuth2ClientCredentialsBase,
        ILogger<OAuth2ClientCredentialsHandler> logger, IHostConnectionContext hostConnectionContext, IConnectivityClient connectivityClient)
    {
        _oAuth2ClientCredentialsBase = oAuth2ClientCredentialsBase ?? throw new ArgumentNullException(nameof(oAuth2ClientCredentialsBase));
        _logger = logger;
        _connectivityClient = connectivityClient;
        _connectionId = hostConnectionContext.GetConnection().ConnectionId;
        _distributedLockKey = Guid.NewGuid().ToString();
    }
    
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
        CancellationToken cancellationToken)
    {
        await GetToken(cancellationToken);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);

        var responseMessage = await base.SendAsync(request, cancellationToken);
        if (responseMessage.StatusCode != System.Net.HttpStatusCode.Unauthorized)
        {
            return responseMessage;
        }

        // A 401 is treated as a rejected token. The first response is disposed, a refresh is
        // forced that skips the stored copy, and the same request is sent once more. A second 401
        // is returned to the caller unchanged.
        responseMessage.Dispose();
        await GetToken(cancellationToken, true);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        return await base.SendAsync(request, cancellationToken);
    }

    private async Task GetToken(CancellationToken cancellationToken, bool refresh = false)
    {
        // Fast path that skips the semaphore: with a cached token and no refresh asked for, there
        // is nothing to do.
        if (!(string.IsNullOrEmpty(_token)
              || refresh))
        {
            return;
        }

        // Snapshot taken before waiting, so that a changed _token after the wait shows another
        // caller already fetched one. Example: two requests get 401 together; the first refreshes
        // token A to B, the second sees A != B and reuses B.
        var previousToken = _token;

        await _tokenSemaphore.WaitAsync(cancellationToken);

        try
        {
            // Check whether while waiting for lock, another thread acquired a new token in the meantime
            if (previousToken != _token)
            {
                return;
            }
            
            // A forced refresh skips the stored token, since that may be the very token the server
            // just rejected.
            if (!refresh && _oAuth2ClientCredentialsBase.UseTokenStorage)
            {
                _token = await TryGetDistributedToken(cancellationToken);
            }

            if (_token is null || refresh)
            {
                await PerformAuthentication(cancellationToken);
            }
        }
        finally
        {
            _tokenSemaphore.Release();
        }
    }
    
    /// <summary>
    /// Returns null when the service has nothing stored and throws when the stored JSON has no
    /// access_token. Otherwise it returns that property's string value.
    /// </summary>
    private async Task<string?> TryGetDistributedToken(CancellationToken cancellationToken)
    {
        var storedDistributedTokenResponse = await _connectivityClient.GetDistributedToken(_connectionId, cancellationToken);
        if (storedDistributedTokenResponse is null)
        {
            return null;
        }
        
        if (!storedDistributedTokenResponse.RootElement.TryGetNestedProperty("access_token", out var accessTokenElement))
        {
            _logger.LogError("Stored distributed token did not contain an 'access_token' property.");
            throw new InvalidOperationException("Stored distributed token did not contain an 'access_token' property.");
        }
                        
        return accessTokenElement.GetString();
    }
    
    private async Task PerformAuthentication(CancellationToken cancellationToken)
    {
        // If token storage is disabled or the lock is acquired successfully, proceed with authentication
        if (_oAuth2ClientCredentialsBase.UseTokenStorage is false
            || await _connectivityClient.AcquireDistributedTokenLock(
                _connectionId, _distributedLockKey, cancellationToken))
        {
            try
            {
                await HandleAuthenticationRequest(cancellationToken);
            }
            finally
            {
                // The lock is released even when the token request throws, so other instances are
                // not left waiting on it.
                if (_oAuth2ClientCredentialsBase.UseTokenStorage)
                {
                    await _connectivityClient.ReleaseLock(_connectionId,
                        new ReleaseLockRequest { LockKey = _distributedLockKey }, cancellationToken);
                }
            }
        }
        else
        {
            // The lock was not obtained (another instance presumably holds it and is fetching a
            // token); this reads whatever is stored now, which may still be null.
            _token = await TryGetDistributedToken(cancellationToken);
        }
    }

    private async Task HandleAuthenticationRequest(CancellationToken cancellationToken)
    {
        // The token request goes to the inner handler through base.SendAsync, so it skips this
        // handler's bearer logic and cannot recurse into it.
        using var authenticationRequest = CreateAuthenticationRequest();
        using var response = await base.SendAsync(authenticationRequest, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // A rejected token request clears the token and returns without throwing, so the next
            // send starts a new fetch.
            _token = null;
            _logger.LogError("Unsuccessful ({StatusCode}) response while retrieving OAuth Token. Please verify your credentials",
                response.StatusCode);
            return;
        }

        using var responseBody =
            await response.Content.ReadFromJsonAsync<JsonDocument>(cancellationToken) ??
            throw new JsonException("Error deserializing authentication JSON response while retrieving OAuth Token");

        if (!responseBody.RootElement.TryGetNestedProperty("access_token", out var accessTokenElement))
        {
            _logger.LogError("OAuth token response did not contain an 'access_token' property. Token Response Content: {Content}",
                responseBody.RootElement.ToString());
            throw new InvalidOperationException("OAuth token response did not contain an 'access_token' property.");
        }
        
        _token = accessTokenElement.ToString();

        if (_oAuth2ClientCredentialsBase.UseTokenStorage)
        {
            // The full token response is stored (PUT, not PATCH) under this instance's lock
            // key.
            await _connectivityClient.PersistToken(responseBody, _connectionId, _distributedLockKey,
                usePatch: false, cancellationToken);
        }
    }
    
    private HttpRequestMessage CreateAuthenticationRequest()
    {
        // Builds a form-encoded client_credentials grant with the configured scope. The client id
        // and secret go in the body for ClientCredentialsInBody, and for any other value they go
        // in a Basic header holding base64 of UTF-8 "id:secret".
        var request = new HttpRequestMessage(HttpMethod.Post, _oAuth2ClientCredentialsBase.TokenUrl);

        var formDataList = new List<KeyValuePair<string, string>>
        {
            new("grant_type", "client_credentials"),
            new("scope", _oAuth2ClientCredentialsBase.Scope)
        };

        if (_oAuth2ClientCredentialsBase.ClientAuthentication == ClientAuthentication.ClientCredentialsInBody)
        {
            formDataList.Add(new KeyValuePair<string, string>("client_id",
                _oAuth2ClientCredentialsBase.ClientId));
            formDataList.Add(new KeyValuePair<string, string>("client_secret", 
                _oAuth2ClientCredentialsBase.ClientSecret));
        }
        else
        {
            var headerValue =
                $"{_oAuth2ClientCredentialsBase.ClientId}:{_oAuth2ClientCredentialsBase.ClientSecret}";
            var base64HeaderValue =
                Convert.ToBase64String(Encoding.UTF8.GetBytes(headerValue));
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                base64HeaderValue);
        }

        request.Content = new FormUrlEncodedContent(formDataList);

        return request;
    }
}
