/*
 * Describes a service by optional name and service type, with its configuration schema held as a
 * JsonDocument.
 */
using Galmeza.Connector.SDK.Hosting;
using System.Text.Json;

namespace Galmeza.Connector.SDK.Metadata.Services;

public class ServiceMetadata
{
    public string? Name { get; init; }
    public ServiceType Type { get; init; }
    public JsonDocument? ConfigSchema { get; init; }
}
