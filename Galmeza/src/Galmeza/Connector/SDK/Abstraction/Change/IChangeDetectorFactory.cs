/*
 * Builds change-detector providers from resolver options. Default options start from one key
 * resolver, and callers can register a key per connector module and data-object URL part before
 * passing the options to CreateProvider.
 */
using System;
using System.Collections.Generic;
using PELNERIX.Hosting.CacheWriter;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Hosting.Configuration;

namespace Galmeza.Connector.SDK.Abstraction.Change;
public interface IChangeDetectorFactory
{
    IDataObjectChangeDetectorProvider CreateProvider(IChangeDetectorResolverOptions options);

    IChangeDetectorResolverOptions CreateDefaultResolverOptions(DataObjectKey defaultKeyResolver);
}

public interface IChangeDetectorResolverOptions
{
    DataObjectKey DefaultKeyResolver { get; }

    /// <summary>
    /// Each entry maps a string to a function that turns an object into a resource id and a string
    /// array path.
    /// </summary>
    Dictionary<string, Func<object, (string resourceId, string[] path)>> ResolversForDataPath { get; }

    void ForDataObjectAt(ConnectorDefinition connectorDefinition, string moduleId, string dataObjectUrlPart, DataObjectKey dataObjectKey);
}
