/*
 * Binds a module id and URL segment to a DataObjectKey; only the key can be reassigned after
 * construction.
 */
using Galmeza.Connector.SDK.CacheWriter;

namespace Galmeza.Connector.SDK.Metadata.DataObjects;

public class DataObjectKeyDefinition
{
    public required string ModuleId { get; init; }
    public required string DataObjectUrlPart { get; init; }
    public required DataObjectKey DataObjectKey { get; set; }
}
