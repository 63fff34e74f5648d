/*
 * Request body for StoreToken and PatchToken: lock key plus token.
 */
using System.Text.Json;

namespace Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

public class TokenRequest
{
    public required string LockKey { get; init; }
    public required JsonDocument TokenResponse { get; init; }
}
