/*
 * Captures data object key registrations through the resolver options it creates and exposes them
 * as ResolvedDataObjectKeys. CreateDefaultResolverOptions must run first. Each later call replaces
 * the options and drops the keys recorded on the previous ones.
 */
using PELNERIX.Hosting;
using PELNERIX.Hosting.CacheWriter;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using Galmeza.Connector.SDK.Abstraction.Change;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Client.ConnectivityApi;
using Galmeza.Connector.SDK.Client.ConnectivityApi.Models;
using Galmeza.Connector.SDK.Hosting.Configuration;

namespace Galmeza.Connector.SDK.Metadata.DataObjects;

public class ExtractorChangeDetectorFactory : Abstraction.Change.IChangeDetectorFactory
{

    public DataObjectKey? DefaultKeyResolver { get; set; }

    private ExtractorChangeDetectorResolverOptions ExtractorChangeDetectorResolverOptions { get; set; } = null!;

    /// <summary>
    /// Before any options exist, every read returns a fresh empty list, so items added to it are
    /// not kept.
    /// </summary>
    public List<DataObjectKeyDefinition> ResolvedDataObjectKeys { get => ExtractorChangeDetectorResolverOptions?.ResolvedDataObjectKeys ?? new List<DataObjectKeyDefinition>(); }
    public IDataObjectChangeDetectorProvider CreateProvider(IChangeDetectorResolverOptions options)
    {
        // return a base provider here, we dont need it anyway
        return new SqliteChangeDetectorProvider(new SqliteChangeDetectorProviderOptions(new HostContext(new Subscriber(), new ServiceConfig(), new SystemConfig(), new PELNERIX.Hosting.System(), new Service(), new ServiceRunRequest(), new ServiceCollection())));
    }

    public IChangeDetectorResolverOptions CreateDefaultResolverOptions(DataObjectKey? defaultKeyResolver)
    {
        // A null argument keeps the previous DefaultKeyResolver, but the options are still
        // replaced and receive the null.
        if (defaultKeyResolver != null)
        {
            DefaultKeyResolver = defaultKeyResolver;
        }
        ExtractorChangeDetectorResolverOptions = new(defaultKeyResolver);
        return ExtractorChangeDetectorResolverOptions;
    }
}
