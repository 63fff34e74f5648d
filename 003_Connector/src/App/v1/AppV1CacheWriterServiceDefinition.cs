using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Galmeza.Connector.SDK.Abstraction.Change;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Hosting.Configuration;
using PELNERIX.Hosting.CacheWriter;

namespace Connector.App.v1;

/// <summary>
/// Cache writer module for meal planning templates; no change detector is provided.
/// </summary>
public class AppV1CacheWriterServiceDefinition : BaseCacheWriterServiceDefinition<AppV1CacheWriterConfig>
{
    public override string ModuleId => "connector1_app_v1_cachewriter";
    
    public override Type ServiceType => typeof(AppV1CacheWriterService);

    /// <inheritdoc />
    public override void ConfigureServiceDependencies(IServiceCollection serviceCollection, string? serviceConfigJson)
    {
        // The reader is resolved per run as a transient.
        serviceCollection.TryAddTransient<MealPlanning.MealPlanningDataReader>();
    }

    /// <inheritdoc />
    public override IDataObjectChangeDetectorProvider? ConfigureChangeDetectorProvider(IChangeDetectorFactory factory, ConnectorDefinition connectorDefinition)
        => null;

    /// <inheritdoc />
    public override void ConfigureService(ICacheWriterService service, AppV1CacheWriterConfig config)
    {
        // Fails fast if the host passes any other service type.
        if (service is not AppV1CacheWriterService cacheWriterService)
        {
            throw new InvalidOperationException(
                $"Could not configure service of type {service.GetType().Name} as {nameof(AppV1CacheWriterService)}."
            );
        }
        // Override the service's properties with any configured settings
        cacheWriterService.ConfigureCacheWriterObject(new MealPlanning.MealPlanningDataObject { Id = 0, Name = string.Empty }, config.MealPlanningConfig);
    }
}
