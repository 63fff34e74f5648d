/*
 * Describes one connection type by its key, display texts and attribute definitions. Strings
 * default to empty and Attributes to an empty list, so none of them is null when absent.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Galmeza.Connector.SDK.Client.AuthTypes.Enums;
using Galmeza.Connector.SDK.Hosting.Configuration;

namespace Galmeza.Connector.SDK.Metadata.Connections;

public class ConnectionDefinition
{
    public ConnectionDefinitionType Type { get; init; }
    public string Key { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public List<DefinitionDetails> Attributes { get; init; } = new List<DefinitionDetails>();
}
