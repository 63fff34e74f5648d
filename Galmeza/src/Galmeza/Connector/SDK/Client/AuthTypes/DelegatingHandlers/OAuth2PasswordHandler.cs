/*
 * Attaches an OAuth2 resource-owner password bearer token to requests sent through this handler.
 * The token is fetched lazily and fetched again once after a 401 response. _token is shared by all
 * requests on one instance, and a semaphore ensures only one caller fetches at a time. With
 * UseTokenStorage on, a token kept by the connectivity service is tried first. A new one is
 * requested from the token endpoint only while this instance holds the distributed lock, and the
 * whole token response is then stored back for other instances.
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

public class OAuth2PasswordHandler : DelegatingHandler
{
    private readonly OAuth2PasswordBase _oAuth2PasswordBase;
    private readonly ILogger<OAuth2PasswordHandler> _logger;
    private readonly IConnectivityClient _connectivityClient;
    private readonly Guid _connectionId;
    /// <summary>
    /// Random key made once in the constructor. It identifies this instance when acquiring and
    /// releasing the distributed lock and when persisting the token.
    /// </summary>
    private readonly string _distributedLockKey;
    /// <summary>
    /// Null or empty forces a fetch on the next send. It is written only under _tokenSemaphore but
    /// read without it on the fast path.
    /// </summary>
    private string? _token;
    private readonly SemaphoreSlim _tokenSemaphore = new(1, 1);

    public OAuth2PasswordHandler(OAuth2PasswordBase oAuth2PasswordBase, ILogger<OAuth2PasswordHandler> logger,
        IHostConnectionContext hostConnectionContext, IConnectivityClient connectivityClient)
    {
        _oAuth2PasswordBase = oAuth2PasswordBase ?? throw new ArgumentNullException(nameof(oAuth2PasswordBase));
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

        // A 401 disposes the first response, forces a refresh that ignores the stored copy, and
        // resends the same request once. A second 401 is passed back unchanged.
        responseMessage.Dispose();
        await GetToken(cancellationToken, true);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        return await base.SendAsync(request, cancellationToken);
    }

    private async Task GetToken(CancellationToken cancellationToken, bool refresh = false)
    {
        // Fast path that skips the semaphore: a cached token with no refresh requested needs no
        // work.
        if (!(string.IsNullOrEmpty(_token)
              || refresh))
        {
            return;
        }

        // Snapshot taken before waiting. If _token differs after the wait, another caller already
        // fetched one: a token A replaced by B during the wait is simply reused.
        var previousToken = _token;

        await _tokenSemaphore.WaitAsync(cancellationToken);

        try
        {
            // Check whether while waiting for lock, another thread acquired a new token in the meantime
            if (previousToken != _token)
            {
                return;
            }
            
            // A forced refresh skips the stored token, because it may be the one the server just
            // rejected.
            if (!refresh && _oAuth2PasswordBase.UseTokenStorage)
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
    /// Returns null when nothing is stored and throws when the stored JSON has no access_token.
    /// Otherwise it returns that property's string value.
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
        if (_oAuth2PasswordBase.UseTokenStorage is false
            || await _connectivityClient.AcquireDistributedTokenLock(
                _connectionId, _distributedLockKey, cancellationToken))
        {
            try
            {
                await HandleAuthenticationRequest(cancellationToken);
            }
            finally
            {
                // Released in finally so a throwing token request still frees the lock for other
                // instances.
                if (_oAuth2PasswordBase.UseTokenStorage)
                {
                    await _connectivityClient.ReleaseLock(_connectionId,
                        new ReleaseLockRequest { LockKey = _distributedLockKey }, cancellationToken);
                }
            }
        }
        else
        {
            // Without the lock, this reads whatever is stored now. That can be null, in which case
            // the next send tries again.
            _token = await TryGetDistributedToken(cancellationToken);
        }
    }

    private async Task HandleAuthenticationRequest(CancellationToken cancellationToken)
    {
        using var authenticationRequest = CreateAuthenticationRequest();
        // Sent to the inner handler through base.SendAsync, so the token request skips this
        // handler's bearer logic and cannot recurse.
        using var response = await base.SendAsync(authenticationRequest, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // A rejected token request clears the token and returns without throwing, leaving the
            // next send to fetch again.
            _token = null;
            _logger.LogError(
                "Unsuccessful ({StatusCode}) response while retrieving OAuth Token. Please verify your credentials",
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

        if (_oAuth2PasswordBase.UseTokenStorage)
        {
            // The full token response is stored with a PUT rather than a PATCH, under this
            // instance's lock key.
            await _connectivityClient.PersistToken(responseBody, _connectionId, _distributedLockKey,
                usePatch: false, cancellationToken);
        }
    }

    private HttpRequestMessage CreateAuthenticationRequest()
    {
        var request = new HttpRequestMessage(HttpMethod.Post, _oAuth2PasswordBase.TokenUrl);

        var formDataList = new List<KeyValuePair<string, string>>
        {
            new("grant_type", "password"),
            new("username", _oAuth2PasswordBase.Username),
            new("password", _oAuth2PasswordBase.Password)
        };

        // Scope is added only when it is non-empty.
        if (!string.IsNullOrEmpty(_oAuth2PasswordBase.Scope))
        {
            formDataList.Add(new KeyValuePair<string, string>("scope", _oAuth2PasswordBase.Scope));
        }

        // Client credentials are added only when both ClientId and ClientSecret are non-empty.
        // Otherwise the grant carries just the username, the password and any scope.
        if (!string.IsNullOrEmpty(_oAuth2PasswordBase.ClientId))
        {
            if (! string.IsNullOrEmpty(_oAuth2PasswordBase.ClientSecret))
            {
                switch (_oAuth2PasswordBase.ClientAuthentication)
                {
                    case ClientAuthentication.BasicAuthHeader:
                    default:
                        var headerValue =
                            $"{_oAuth2PasswordBase.ClientId}:{_oAuth2PasswordBase.ClientSecret}";
                        var base64HeaderValue = Convert.ToBase64String(Encoding.UTF8.GetBytes(headerValue));
                        // Any earlier Authorization value is cleared before the Basic header,
                        // which holds base64 of UTF-8 "id:secret", is set. Unknown
                        // ClientAuthentication values also fall to this branch through default.
                        request.Headers.Remove("Authorization");
                        request.Headers.Authorization = new AuthenticationHeaderValue(
                            "Basic", base64HeaderValue);
                        break;
                    case ClientAuthentication.ClientCredentialsInBody:
                        formDataList.Add(new KeyValuePair<string, string>("client_id",
                            _oAuth2PasswordBase.ClientId));
                        formDataList.Add(new KeyValuePair<string, string>("client_secret", 
                            _oAuth2PasswordBase.ClientSecret));
                        break;
                }
            }
        }
        
        request.Content = new FormUrlEncodedContent(formDataList);

        return request;
    }
}
