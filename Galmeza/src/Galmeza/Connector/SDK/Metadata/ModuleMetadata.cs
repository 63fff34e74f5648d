/*
 * Describes a module by name, key, optional description and version, with service and data-object
 * metadata arrays that default to empty rather than null.
 */
using Galmeza.Connector.SDK.Metadata.DataObjects;
using Galmeza.Connector.SDK.Metadata.Services;

namespace Galmeza.Connector.SDK.Metadata;

public class ModuleMetadata
{
    private readonly string? _urlPart;
    public required string Name { get; init; }

    public string UrlPart
    {
        // An unset UrlPart falls back to Key, so Key "crm" with no UrlPart gives "crm".
        get => _urlPart ?? Key;
        init => _urlPart = value;
    }

    public required string Key { get; init; }
    public string? Description { get; init; }
    public int Version { get; init; }
    public ServiceMetadata[] Services { get; init; } = [];
    public DataObjectMetadata[] DataObjects { get; init; } = [];
}
