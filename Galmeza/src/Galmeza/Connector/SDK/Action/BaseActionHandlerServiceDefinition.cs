using Microsoft.Extensions.DependencyInjection;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.Hosting.Configuration;

namespace Galmeza.Connector.SDK.Action;

/// <summary>
/// Base action handler service definition
/// </summary>
/// <typeparam name="TConfig"></typeparam>
public abstract class BaseActionHandlerServiceDefinition<TConfig> : IActionHandlerServiceDefinition<TConfig>
{
	/// <summary>
	/// The type of service
	/// </summary>
	public abstract Type ServiceType { get; }

	/// <summary>
	/// The id of the module that is handles the action
	/// </summary>
	public abstract string ModuleId { get; }

	/// <summary>
	/// Configure the service type's dependencies.  Place this service in the serviceCollection so it may be injected
	/// </summary>
	/// <param name="serviceCollection"></param>
	/// <param name="serviceConfigJson"></param>
	public abstract void ConfigureServiceDependencies(IServiceCollection serviceCollection, string serviceConfigJson);

	/// <summary>
	/// Configure the service.
	/// </summary>
	/// <param name="service"></param>
	/// <param name="config"></param>
	public abstract void ConfigureService(IActionHandlerService service, TConfig config);

	/// <summary>
	/// The Service Name
	/// </summary>
	/// <param name="connectorDefinition"></param>
	/// <returns></returns>
	public virtual string GetServiceName(ConnectorDefinition connectorDefinition) =>
		PELNERIX.Hosting.Extensions.BuildServiceName<TConfig>(this, connectorDefinition);
}
