/*
 * Connection record returned by both connection lookups, with configuration kept as a
 * JsonDocument.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

public class ConnectionContainer
{
    public Guid ConnectionId { get; init; }
    public string DefinitionKey { get; init; } = string.Empty;
    public JsonDocument? Configuration { get; init; }
}
