/*
 * Declares a module's service by name and type; ConfigurationType is required but nullable, so it
 * must be set explicitly, even to null.
 */
using Galmeza.Connector.SDK.Hosting;

namespace Galmeza.Connector.SDK.Metadata.Services;

public class ServiceDefinition
{
    public required string Name { get; init; }
    public required Type? ConfigurationType { get; init; }
    public required ServiceType Type { get; init; }
    public required string ModuleId { get; init; }
}
