/*
 * Groups change-detector settings: default DataObjectKey resolvers keyed by string, plus
 * per-module key definitions, both starting empty.
 */
using Galmeza.Connector.SDK.CacheWriter;

namespace Galmeza.Connector.SDK.Metadata.DataObjects;

public class ChangeDetectorDefinitions
{
    public Dictionary<string, DataObjectKey> DefaultResolvers { get; init; } = new();
    public List<DataObjectKeyDefinition> DataObjectKeys { get; init; } = new();
}
