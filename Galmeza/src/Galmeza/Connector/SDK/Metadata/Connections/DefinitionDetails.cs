/*
 * Describes one connection attribute. Title, Key, Type and Description must be set at creation.
 * The nested Attributes and Options are left out of written JSON when null, and Attributes can
 * nest further definitions.
 */
using System.Text.Json.Serialization;

namespace Galmeza.Connector.SDK.Metadata.Connections;

public class DefinitionDetails
{
    public required string Title { get; init; }
    public required string Key { get; init; }
    public bool IsSensitive { get; init; }
    public bool IsRequired { get; init; }
    public bool IsArray { get; init; }
    public required string Type { get; init; }
    public required string Description { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DefinitionDetails[] Attributes { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DefinitionOption[] Options { get; init; }
}
