/*
 * Token lookup result: a 423 lock flag and the token, if any.
 */
using System.Text.Json;

namespace Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

public class TokenStorageResponse
{
    public bool IsLocked { get; set; }
    public JsonDocument? Token { get; set; }
}
