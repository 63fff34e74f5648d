/*
 * One recorded data reader registration: module, reader type and data object key.
 */
using System;

namespace Galmeza.Connector.SDK.Metadata.DataObjects;

public class DataReaderDefinition
{
    public string ModuleId { get; init; } = null!;
    public Type DataReaderType { get; init; } = null!;
    public string DataObjectKey { get; init; } = null!;
}
