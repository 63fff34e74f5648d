/*
 * Real-time action processing settings: a JSON configuration and a deregister flag.
 */
using System.Text.Json;

namespace Galmeza.Connector.SDK.Metadata.Actions;

public class RealTimeActionProcessingMetadata
{
    public JsonDocument Configuration { get; init; } = null!;

    public bool Deregister { get; init; }
}
