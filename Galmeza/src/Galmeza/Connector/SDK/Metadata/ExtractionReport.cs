/*
 * Collects the raw definitions found during extraction, which MetadataCreator turns into
 * ConnectorMetadata. Each collection defaults to empty, so consumers can enumerate it without null
 * checks.
 */
using System.Collections;
using Microsoft.Extensions.DependencyInjection;
using Galmeza.Connector.SDK.Action;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Metadata.Actions;
using Galmeza.Connector.SDK.Metadata.Connections;
using Galmeza.Connector.SDK.Metadata.DataObjects;
using Galmeza.Connector.SDK.Metadata.Services;

namespace Galmeza.Connector.SDK.Metadata;

public class ExtractionReport
{
    public Type RegistrationConfigurationType { get; set; }

    public IEnumerable<ConnectionDefinition> ConnectionDefinitions { get; set; } = [];

    public IEnumerable<ActionHandlerDefinition> ActionHandlerDefinitions { get; set; } = [];

    public IEnumerable<DataReaderDefinition> DataReaderDefinitions { get; set; } = [];

    public IEnumerable<DataObjectKeyDefinition> DataObjectKeyDefinitions { get; set; } = [];
    
    /// <summary>
    /// Maps a string key to a DataObjectKey; it starts as an empty dictionary rather than null.
    /// </summary>
    public Dictionary<string, DataObjectKey> DefaultKeyResolvers { get; set; } = new();

    public IEnumerable<ServiceDefinition> ServiceDefinitions { get; set; } = [];
}
