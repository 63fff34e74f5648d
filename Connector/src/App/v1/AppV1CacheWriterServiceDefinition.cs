using System;
using System.Text.Json;
using PELNERIX.Hosting.CacheWriter;
using Microsoft.Extensions.DependencyInjection;
using Galmeza.Connector.SDK.Abstraction.Change;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Hosting.Configuration;

namespace Connector.App.v1
{
    /// <summary>
    /// An implementation of <see cref="ICacheWriterServiceDefinition"/> used to configure
    /// data reader services for Connector.App.v1.
    /// </summary>
    public class AppV1CacheWriterServiceDefinition : BaseCacheWriterServiceDefinition<AppV1CacheWriterConfig>
    {
        /// <summary>
        /// Gets the id for the module. This is essentially a short and human friendly name for the module.
        /// </summary>
        public override string ModuleId => "app-1";

        /// <summary>
        /// Gets the cache writer class for the service. This class must implement <see cref="GenericCacheWriterService{TCacheWriterConfig}"/>.
        /// </summary>
        public override Type ServiceType => typeof(GenericCacheWriterService<AppV1CacheWriterConfig>);

        /// <summary>
        /// Call this function to configure dependency injection for the service.
        /// </summary>
        /// <param name="serviceCollection">The service collection used for dependency injection.</param>
        /// <param name="serviceConfigJson">The service configuration JSON.</param>
        public override void ConfigureServiceDependencies(IServiceCollection serviceCollection, string serviceConfigJson)
        {
            // Default options are used here, so property names must match exactly and no string
            // enum converter applies, unlike the action processor definition.
            var serviceConfig = JsonSerializer.Deserialize<AppV1CacheWriterConfig>(serviceConfigJson)!;
            serviceCollection.AddSingleton(serviceConfig);
            
            // Both the writer service and this definition are singletons. ServiceType above must
            // name the same generic type the container holds.
            serviceCollection.AddSingleton<GenericCacheWriterService<AppV1CacheWriterConfig>>();
            serviceCollection.AddSingleton<ICacheWriterServiceDefinition<AppV1CacheWriterConfig>>(this);
            // The reader is a singleton, so one instance and its ApiClient serve every cache write
            // run.
            serviceCollection.AddSingleton<MealPlanning.MealPlanningDataReader>();
        }

        /// <summary>
        /// Call this function to configure a <see cref="IDataObjectChangeDetectorProvider"/> for change detection.
        /// This function will only be called if you registered any data readers that use change detection.
        /// </summary>
        /// <param name="factory">The factory to create a <see cref="IDataObjectChangeDetectorProvider"/> instance.</param>
        /// <param name="connectorDefinition">This connector definition.</param>
        /// <returns>A <see cref="IDataObjectChangeDetectorProvider"/> instance for module <see cref="AppV1CacheWriterConfig"/>.</returns>
        public override IDataObjectChangeDetectorProvider ConfigureChangeDetectorProvider(IChangeDetectorFactory factory, ConnectorDefinition connectorDefinition)
        {
            // Without a default resolver, any data object added later needs its own
            // RegisterKeysForObject call, or change detection fails for it.
            var options = factory.CreateProviderOptionsWithNoDefaultResolver();
            
            // Use this function to associate object keys to an argument for change detection.
            this.RegisterKeysForObject<MealPlanning.MealPlanningDataObject>(options, connectorDefinition);
            
            // This configures the factory to only resolve for the arguments above, any other object request
            // will cause the change detection provider to fail.
            return factory.CreateProvider(options);
        }
        
        /// <summary>
        /// Call this function to configure the service with data reader mappings and settings before it is run.
        /// </summary>
        /// <param name="service">The readers service instance.</param>
        /// <param name="config">The cache writer configuration.</param>
        public override void ConfigureService(ICacheWriterService service, AppV1CacheWriterConfig config)
        {
            // Configure MealPlanning data reader
            var mealPlanningReaderSettings = new DataReaderSettings
            {
                DisableDeletes = false,
                UseChangeDetection = true
            };
            // With change detection on and deletes enabled, templates are compared by the keys
            // registered above. That makes the id primary key the identity of each cached record.
            service.RegisterDataReader<MealPlanning.MealPlanningDataReader, MealPlanning.MealPlanningDataObject>(
                ModuleId, config.MealPlanningConfig, mealPlanningReaderSettings);
        }
    }
}
