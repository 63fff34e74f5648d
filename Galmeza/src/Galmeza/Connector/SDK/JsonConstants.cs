/*
 * Shared serializer settings for the connector SDK.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galmeza.Connector.SDK;

public static class JsonConstants
{
    public static JsonSerializerOptions DefaultAppNetworkSerializerOptions { get; } = new()
    {
        Converters =
        {
            new JsonStringEnumConverter()
        },
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };
    
    /// <summary>
    /// Drops properties whose value is null when writing JSON.
    /// </summary>
    public static JsonSerializerOptions WriterIgnoreNullSerializerOptions { get; } = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}
