/*
 * Resolver options that record each key registration in ResolvedDataObjectKeys, one entry per
 * ForDataObjectAt call, for the extractor factory to read back.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Galmeza.Connector.SDK.Abstraction.Change;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Hosting.Configuration;

namespace Galmeza.Connector.SDK.Metadata.DataObjects;
public class ExtractorChangeDetectorResolverOptions(DataObjectKey dataObjectKey) : IChangeDetectorResolverOptions

{
    public Dictionary<string, Func<object, (string resourceId, string[] path)>> ResolversForDataPath { get; } = new();
    public DataObjectKey DefaultKeyResolver { get; } = dataObjectKey;
    public List<DataObjectKeyDefinition> ResolvedDataObjectKeys { get; } = new();

    /// <summary>
    /// Appends without a duplicate check, so calling this twice for one path records two entries.
    /// </summary>
    public void ForDataObjectAt(ConnectorDefinition connectorDefinition, string moduleId, string dataObjectUrlPart, DataObjectKey dataObjectKey)
    {
        ResolvedDataObjectKeys.Add(new DataObjectKeyDefinition
        {
            ModuleId        = moduleId,
            DataObjectUrlPart = dataObjectUrlPart,
            DataObjectKey     = dataObjectKey,
        });
    }
}
