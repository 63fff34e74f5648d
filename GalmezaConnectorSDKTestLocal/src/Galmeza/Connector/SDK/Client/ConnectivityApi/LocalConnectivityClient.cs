/*
 * Implements the connectivity client for local runs by answering from the test data source with
 * in-memory 200 or 404 responses instead of calling a service. Tokens are kept as JSON files under
 * TokenStorage, one per connection DefinitionKey. GetTokenStorage returns a saved file if there is
 * one. Otherwise, for an OAuth2 code-flow connection, it opens the provider's authorize page in a
 * browser, waits for the redirect on localhost, posts the code to the token URL and saves the body
 * it gets back. PatchToken and StoreToken merge a new token's fields into the saved file. Lock
 * calls never lock anything and always report the connection as unlocked.
 */
using PELNERIX.Hosting.Client;
using Json.More;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Galmeza.Connector.SDK.Client.AuthTypes;
using Galmeza.Connector.SDK.Client.AuthTypes.Enums;
using Galmeza.Connector.SDK.Client.ConnectivityApi.Models;
using Galmeza.Connector.SDK.Test.Local;

namespace Galmeza.Connector.SDK.Client.ConnectivityApi;

internal class LocalConnectivityClient : IConnectivityClient
{
    private readonly ITestDataSource _testDataSource;
    private readonly ILogger<LocalConnectivityClient> _logger;
    /// <summary>
    /// Camel-case naming lets the connection's Configuration JSON bind to the Pascal-case
    /// properties of OAuth2CodeFlowBase, such as clientId to ClientId.
    /// </summary>
    private readonly JsonSerializerOptions _options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// This is a relative path, so token files are written under the process's current working
    /// directory.
    /// </summary>
    private static readonly string _tokenDirectoryPath = "TokenStorage";
    /// <summary>
    /// The authorize URL and the token egalmeza both send this URI, and the listener binds it on
    /// port 5000. The provider's registered redirect URI has to match it exactly.
    /// </summary>
    private static readonly string _oAuth2CodeFlowRedirectUrl = "http://localhost:5000/callback";

    public LocalConnectivityClient(ITestDataSource testDataSource, ILogger<LocalConnectivityClient> logger)
    {
        _testDataSource = testDataSource;
        _logger = logger;
    }

    /// <summary>
    /// Builds the result from the test data source's connection definition and generates a new
    /// random ConnectionId on each call; when no definition exists, the result is Successful=false
    /// with status 404 and null Data.
    /// </summary>
    public Task<WrappedHttpResponse<ConnectionContainer>> GetConnectorRegistrationConnection(int connectorRegistrationId, Guid jobId, CancellationToken cancellationToken = default)
    {
        var connectionDefinition = _testDataSource.GetConnectionDefinitionsValuesJson();
        bool success = connectionDefinition is not null;

        var response = new WrappedHttpResponse<ConnectionContainer>
        {
            Data = connectionDefinition is not null ? new ConnectionContainer
            {
                DefinitionKey = connectionDefinition.DefinitionKey,
                ConnectionId = Guid.NewGuid(),
                Configuration = connectionDefinition.Configuration,
            } : null,
            StatusCode = success ? 200 : 404,
            Successful = success
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// Built the same way as GetConnectorRegistrationConnection, so two calls return different
    /// ConnectionIds for the same definition.
    /// </summary>
    public Task<WrappedHttpResponse<ConnectionContainer>> GetConnection(Guid connectionId, CancellationToken cancellationToken = default)
    {
        var connectionDefinition = _testDataSource.GetConnectionDefinitionsValuesJson();
        bool success = connectionDefinition is not null;

        var response = new WrappedHttpResponse<ConnectionContainer>
        {
            Data = connectionDefinition is not null ? new ConnectionContainer
            {
                DefinitionKey = connectionDefinition.DefinitionKey,
                ConnectionId = Guid.NewGuid(),
                Configuration = connectionDefinition.Configuration,
            } : null,
            StatusCode = success ? 200 : 404,
            Successful = success
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// Reports success without recording the test result anywhere.
    /// </summary>
    public Task<WrappedHttpResponse> UpdateConnectionTest(Guid connectionId, Guid testId, UpdateConnectionTestResult request, CancellationToken cancellationToken = default)
    {
        var response = new WrappedHttpResponse
        {
            StatusCode = 200,
            Successful = true
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// A saved token file is used first. Without one, only OAuth2CodeFlow connections can obtain a
    /// token, and they do it interactively; every other connection type gets a 404.
    /// </summary>
    public async Task<WrappedHttpResponse<TokenStorageResponse>> GetTokenStorage(Guid connectionId, CancellationToken cancellationToken = default)
    {
        var connectionDefinition = _testDataSource.GetConnectionDefinitionsValuesJson();
        if (connectionDefinition is null)
        {
            _logger.LogError("No active connection was found in test-settings.json");
            return new WrappedHttpResponse<TokenStorageResponse>
            {
                StatusCode = 404,
                Successful = false,
                Data = null!
            };
        }

        // Example: DefinitionKey "crm" maps to TokenStorage/crm.json, joined with the platform's
        // path separator.
        var tokenFilePath = Path.Combine(_tokenDirectoryPath, connectionDefinition.DefinitionKey + ".json");

        string tokenData = string.Empty;

        // If tokenFilePath exists, then we have retrieved the token before
        if (File.Exists(tokenFilePath))
        {
            // The file text is returned as is, and JsonDocument.Parse throws if it is not valid
            // JSON.
            tokenData = RetrieveToken(tokenFilePath);

            return new WrappedHttpResponse<TokenStorageResponse>
            {
                StatusCode = 200,
                Successful = true,
                Data = new TokenStorageResponse
                {
                    IsLocked = false,
                    Token = JsonDocument.Parse(tokenData)
                }
            };
        }

        if (_testDataSource.GetConnectionType() is ConnectionDefinitionType.OAuth2CodeFlow)
        {
            // This waits for the browser callback with no timeout; cancelling the token ends the wait.
            tokenData = await GetTokenResponseFromOAuth2CodeFlow(connectionDefinition, cancellationToken);
        }
        else
        {
            return new WrappedHttpResponse<TokenStorageResponse>
            {
                StatusCode = 404,
                Successful = false,
                Data = null!
            };
        }

        // Saving the token before responding means the next GetTokenStorage call is served from
        // the file and does not open the browser again.
        StoreToken(tokenData, tokenFilePath);

        return new WrappedHttpResponse<TokenStorageResponse>
        {
            StatusCode = 200,
            Successful = true,
            Data = new TokenStorageResponse
            {
                IsLocked = false,
                Token = JsonDocument.Parse(tokenData)
            }
        };
    }

    /// <summary>
    /// Writes the request's token into the definition's token file, merging it with any existing
    /// file; the response returns the request's token, not the merged file contents.
    /// </summary>
    public Task<WrappedHttpResponse<TokenStorageResponse>> PatchToken(Guid connectionId, TokenRequest persistRequest, CancellationToken cancellationToken = default)
    {
        var connectionDefinition = _testDataSource.GetConnectionDefinitionsValuesJson();
        if (connectionDefinition is null)
        {
            _logger.LogError("No active connection was found in test-settings.json");
            return Task.FromResult(new WrappedHttpResponse<TokenStorageResponse>
            {
                StatusCode = 404,
                Successful = false,
                Data = null!
            });
        }

        var tokenFilePath = Path.Combine(_tokenDirectoryPath, connectionDefinition.DefinitionKey + ".json");
        StoreToken(JsonSerializer.Serialize<JsonDocument>(persistRequest.TokenResponse), tokenFilePath);

        return Task.FromResult(new WrappedHttpResponse<TokenStorageResponse>
        {
            StatusCode = 200,
            Successful = true,
            Data = new TokenStorageResponse
            {
                IsLocked = false,
                Token = persistRequest.TokenResponse
            }
        });
    }

    /// <summary>
    /// Delegates to PatchToken, so storing a token also merges it into an existing file rather than
    /// replacing the file.
    /// </summary>
    public Task<WrappedHttpResponse<TokenStorageResponse>> StoreToken(Guid connectionId, TokenRequest persistRequest, CancellationToken cancellationToken = default) => PatchToken(connectionId, persistRequest, cancellationToken);

    /// <summary>
    /// Every request is told the connection is unlocked, and no lock state is kept.
    /// </summary>
    public Task<WrappedHttpResponse<AcquireLockResponse>> AcquireLock(Guid connectionId, AcquireLockRequest lockRequest, CancellationToken cancellationToken = default)
    {
        var response = new WrappedHttpResponse<AcquireLockResponse>
        {
            StatusCode = 200,
            Successful = true,
            Data = new AcquireLockResponse
            {
                IsLocked = false
            },
        };

        return Task.FromResult(response);
    }

    public Task<WrappedHttpResponse<ReleaseLockResponse>> ReleaseLock(Guid connectionId, ReleaseLockRequest lockRequest, CancellationToken cancellationToken = default)
    {
        var response = new WrappedHttpResponse<ReleaseLockResponse>
        {
            StatusCode = 200,
            Successful = true,
            Data = new ReleaseLockResponse
            {
                IsLocked = false,
                ReleaseSuccessful = true
            },
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// Opens the authorize URL, waits for the redirect, reads the code query value and passes it to
    /// EgalmezaCodeForToken; the string it returns is the token endpoint's raw response body.
    /// </summary>
    private async Task<string> GetTokenResponseFromOAuth2CodeFlow(ConnectionContainer connectionContainer, CancellationToken cancellationToken)
    {
        var oauth2Config = JsonSerializer.Deserialize<OAuth2CodeFlowBase>(connectionContainer.Configuration, _options)!;

        // Optional parameters are appended, escaped, only when they are set; for example, Scope
        // "read write" becomes "&scope=read%20write".
        string scopeParam = string.IsNullOrEmpty(oauth2Config.Scope) ? "" : $"&scope={Uri.EscapeDataString(oauth2Config.Scope)}";
        string promptParam = string.IsNullOrEmpty(oauth2Config.Prompt) ? "" : $"&prompt={Uri.EscapeDataString(oauth2Config.Prompt)}";

        string additionalParamsString = "";

        if (oauth2Config.AdditionalParams is not null && oauth2Config.AdditionalParams.Length > 0)
        {
            // Both the key and the value of each entry are escaped and the entries are joined with
            // "&"; an entry access_type=offline adds "&access_type=offline".
            additionalParamsString = "&" + string.Join("&", oauth2Config.AdditionalParams.Select(kvp => $"{Uri.EscapeDataString(kvp.Key)}={Uri.EscapeDataString(kvp.Value)}"));
        }

        // The redirect_uri sent here has to equal the one EgalmezaCodeForToken sends to the token
        // endpoint.
        string authorizationUrl = $"{oauth2Config.AuthorizationUrl}?client_id={oauth2Config.ClientId}&response_type=code&redirect_uri={Uri.EscapeDataString(_oAuth2CodeFlowRedirectUrl)}&state={Guid.NewGuid()}{scopeParam}{promptParam}{additionalParamsString}";
        // UseShellExecute = true makes the operating system open the URL with its default handler,
        // normally the browser; without it, Process.Start would try to run the URL as an
        // executable.
        Process.Start(new ProcessStartInfo(authorizationUrl)
        {
            UseShellExecute = true,
        });

        using (var listener = new HttpListener())
        {
            // HttpListener requires prefixes to end with a slash, which is why "/" is appended.
            listener.Prefixes.Add(_oAuth2CodeFlowRedirectUrl + "/");
            listener.Start();

            Console.WriteLine("Waiting for the OAuth2 callback...");

            // Only the first request that reaches the prefix is handled, and the listener is
            // disposed once the egalmeza returns.
            var context = await listener.GetContextAsync().WaitAsync(cancellationToken);
            string code = context.Request.QueryString["code"]!;
            var response = context.Response;

            // Send a dummy response
            var responseString = "<html><body>You can close this window now.</body></html>";
            var buffer = Encoding.UTF8.GetBytes(responseString);
            // Setting ContentLength64 before writing lets the browser finish loading the page, and
            // closing the stream sends it.
            response.ContentLength64 = buffer.Length;
            var responseOutput = response.OutputStream;
            await responseOutput.WriteAsync(buffer, 0, buffer.Length);
            responseOutput.Close();

            // Returning inside the using block disposes the listener only after the token request
            // completes, so port 5000 stays bound until then.
            return await EgalmezaCodeForToken(code, oauth2Config);
        }
    }

    /// <summary>
    /// Posts an authorization_code grant as form data to TokenUrl and returns the raw response
    /// body; client credentials go either in the form body or in a Basic header, depending on
    /// ClientAuthentication.
    /// </summary>
    private async Task<string> EgalmezaCodeForToken(string code, OAuth2CodeFlowBase oauth2Config)
    {
        string clientId = oauth2Config.ClientId;
        using (var httpClient = new HttpClient())
        {
            var tokenRequest = new HttpRequestMessage(HttpMethod.Post, oauth2Config.TokenUrl);
            var body = new List<KeyValuePair<string, string>>
            {
                new("code", code),
                new("redirect_uri", _oAuth2CodeFlowRedirectUrl),
                new("grant_type", "authorization_code")
            };

            switch (oauth2Config.ClientAuthentication)
            {
                case ClientAuthentication.ClientCredentialsInBody:
                    {
                        body.Add(new("client_id", clientId));
                        body.Add(new("client_secret", oauth2Config.ClientSecret));
                        break;
                    }
                // Any value other than ClientCredentialsInBody, including unlisted ones, falls
                // through to the Basic header.
                case ClientAuthentication.BasicAuthHeader:
                default:
                    {
                        // The header value is the Base64 encoding of the UTF-8 text
                        // "clientId:clientSecret".
                        var credentials = System.Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + oauth2Config.ClientSecret));
                        tokenRequest.Headers.Remove("Authorization");
                        tokenRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credentials);
                        break;
                    }
            }

            tokenRequest.Content = new FormUrlEncodedContent(body);

            // A rejected code (also the empty one sent when consent is denied) throws here, so an
            // error body is never returned and stored as the token.
            var tokenResponse = await httpClient.SendAsync(tokenRequest);
            tokenResponse.EnsureSuccessStatusCode();
            return await tokenResponse.Content.ReadAsStringAsync();
        }
    }

    private static string RetrieveToken(string tokenFilePath)
    {
        return File.ReadAllText(tokenFilePath);
    }

    /// <summary>
    /// Creates the TokenStorage directory when needed; if the file already exists, the new token is
    /// merged into it field by field instead of overwriting it.
    /// </summary>
    private static void StoreToken(string token, string tokenFilePath)
    {
        if (!Directory.Exists(_tokenDirectoryPath))
            Directory.CreateDirectory(_tokenDirectoryPath);

        // If tokenFilePath exists, then we have a new token, otherwise we create a new file
        if (File.Exists(tokenFilePath))
        {            
            var mergedToken = MergeTokenResponses(JsonDocument.Parse(File.ReadAllText(tokenFilePath)), JsonDocument.Parse(token));
            File.WriteAllText(tokenFilePath, mergedToken);
        }
        else
        {
            File.WriteAllText(tokenFilePath, token);
        }
    }

    /// <summary>
    /// Copies every top-level property of the new response over the existing one, keeps the rest
    /// and returns indented JSON. Example: existing {access_token:a, refresh_token:r} plus new
    /// {access_token:b} gives {access_token:b, refresh_token:r}, so a refresh token survives a
    /// response that leaves it out.
    /// </summary>
    private static string? MergeTokenResponses(JsonDocument existingTokenResponse, JsonDocument newTokenResponse)
    {
        JsonNode? newToken = JsonNode.Parse(newTokenResponse.RootElement.GetRawText());
        JsonNode? existingToken = JsonNode.Parse(existingTokenResponse.RootElement.GetRawText());

        // JsonNode.Parse returns null when a document's root is the JSON literal null.
        if (newToken is null || existingToken is null)
        {
            // One or both of the tokens are null so we cannot merge them.
            return null;
        }

        // AsObject throws InvalidOperationException when the new response's root is not a JSON
        // object.
        foreach (var tokenProp in newToken.AsObject())
        {
            // JsonNode cannot be reassigned since it has a reference to the previous parent
            // A workaround is to call "ToJsonString()" to clone the JsonNode
            existingToken[tokenProp.Key] = JsonNode.Parse(tokenProp.Value!.ToJsonString());
        }

        return JsonSerializer.Serialize(existingToken.ToJsonDocument(), new JsonSerializerOptions { WriteIndented = true });
    }
}
