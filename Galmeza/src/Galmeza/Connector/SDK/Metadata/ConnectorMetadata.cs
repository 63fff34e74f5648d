/*
 * Describes a connector: its name, key, URL segment, schemas, connection definitions and modules.
 * The collections default to empty arrays, and the settings schema defaults to an empty JSON
 * object.
 */
using System.Text.Json;
using Galmeza.Connector.SDK.Metadata.Connections;

namespace Galmeza.Connector.SDK.Metadata;

public class ConnectorMetadata
{
    private readonly string _urlPart;
    public string Name { get; set; }

    /// <summary>
    /// Returns the explicitly set value, or falls back to Key when none was set.
    /// </summary>
    public string UrlPart
    {
        get => _urlPart ?? Key;
        init => _urlPart = value;
    }
    
    public string Key { get; init; }
    
    public string Description { get; set; }

    public JsonDocument ConfigSchema { get; set; }
    
    public ConnectionDefinition[] ConnectionDefinitions { get; set; } = [];

    public JsonDocument SettingsSchema { get; set; } = JsonDocument.Parse("{}");
    
    public ModuleMetadata[] Modules { get; set; } = [];
}
