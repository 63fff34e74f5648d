/*
 * Describes one action of a data object, with its input, output and failure schemas held as JSON
 * documents.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galmeza.Connector.SDK.Metadata.Actions;

public class ActionMetadata
{
    private readonly string? _urlPart;

    public string Name { get; init; } = null!;

    public string UrlPart
    {
        get
        {
            // Falls back to Key when no url part was given. Example: Key "create" with no UrlPart
            // gives "create".
            return _urlPart ?? Key;
        }

        init
        {
            _urlPart = value;
        }
    }

    public string Key { get; init; } = null!;
    public string Description { get; init; } = null!;
    [JsonPropertyName("createRtap")]
    public bool ShouldCreateRealTimeActionProcessing { get; init; }
    public RealTimeActionProcessingMetadata RealTimeActionProcessing { get; init; } = null!;
    public JsonDocument InputSchema { get; init; } = null!;
    public JsonDocument OutputSchema { get; init; } = null!;
    public JsonDocument FailureSchema { get; init; } = null!;
}
