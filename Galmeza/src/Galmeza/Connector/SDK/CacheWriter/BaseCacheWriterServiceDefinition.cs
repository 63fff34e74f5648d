/*
 * Base for cache writer service definitions, where subclasses supply the module id, service type,
 * dependency registration from the service JSON, the change detector provider and per-service
 * configuration.
 */
using PELNERIX.Hosting;
using PELNERIX.Hosting.CacheWriter;

using Microsoft.Extensions.DependencyInjection;

using Galmeza.Connector.SDK.Abstraction.Change;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.Hosting.Configuration;

namespace Galmeza.Connector.SDK.CacheWriter;

public abstract class BaseCacheWriterServiceDefinition<TConfig> : ICacheWriterServiceDefinition<TConfig>
{
	public abstract string ModuleId { get; }
	public abstract Type ServiceType { get; }
	public abstract void ConfigureServiceDependencies(IServiceCollection serviceCollection, string serviceConfigJson);
	public abstract IDataObjectChangeDetectorProvider ConfigureChangeDetectorProvider(IChangeDetectorFactory factory, ConnectorDefinition connectorDefinition);
	public abstract void ConfigureService(ICacheWriterService service, TConfig config);

	/// <summary>
	/// The name defaults to BuildServiceName on the connector definition, and subclasses may
	/// override it.
	/// </summary>
	public virtual string GetServiceName(ConnectorDefinition connectorDefinition) => this.BuildServiceName(connectorDefinition);
}
