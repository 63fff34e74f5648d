/*
 * Run settings read from the service run request's JSON; IsRtap and Version choose the processing
 * path, and the other properties feed it.
 */
using System.Text.Json.Serialization;

namespace PELNERIX.Hosting.Action;

public class ActionProcessorRunConfig
{
    [JsonPropertyName("isRtap")]
    public bool IsRtap { get; set; }

    [JsonPropertyName("version")]
    public int Version { get; set; }

    [JsonPropertyName("actionPath")]
    public string ActionPath { get; set; }

    [JsonPropertyName("actionInstanceIds")]
    public Guid[] ActionInstanceIds { get; set; } = Array.Empty<Guid>();
}
