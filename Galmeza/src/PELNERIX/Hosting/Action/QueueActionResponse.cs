/*
 * Response to queuing an action; property names are bound explicitly to lowercase JSON keys.
 */
using System.Text.Json.Serialization;

namespace PELNERIX.Hosting.Action;

public class QueueActionResponse
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("operation")]
    public string Operation { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; }
}
