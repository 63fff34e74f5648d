using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Connector.App.v1.MealPlanning.GetByDay;
using Microsoft.Extensions.DependencyInjection;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.Action;

namespace Connector.App.v1
{
    /// <summary>
    /// An implementation of <see cref="IConnectorServiceDefinition"/> used to configure data object action processor services for Connector.App.v1.
    /// </summary>
    public class AppV1ActionProcessorServiceDefinition : BaseActionHandlerServiceDefinition<AppV1ActionProcessorConfig>
    {
        /// <summary>
        /// Gets the id for the module. This is essentially a short and human friendly name for the module.
        /// </summary>
        public override string ModuleId => "app-1";
        
        /// <summary>
        /// Gets the action processor class for the service.
        /// </summary>
        public override Type ServiceType => typeof(GenericActionHandlerService<AppV1ActionProcessorConfig>);
        
        /// <summary>
        /// Call this function to configure dependency injection for the service.
        /// </summary>
        /// <param name="serviceCollection">The service collection used for dependency injection.</param>
        /// <param name="serviceConfigJson">The service configuration JSON.</param>
        public override void ConfigureServiceDependencies(IServiceCollection serviceCollection, string serviceConfigJson)
        {
            // The string enum converter lets enum values in the handler configs be written by name
            // in the JSON. The cache writer definition deserializes without it.
            var options = new JsonSerializerOptions
            {
                Converters =
                {
                    new JsonStringEnumConverter()
                }
            };
            // Registered as a singleton so the handler service and every handler registration
            // share one config instance.
            var serviceConfig = JsonSerializer.Deserialize<AppV1ActionProcessorConfig>(serviceConfigJson, options)!;
            serviceCollection.AddSingleton(serviceConfig);
            
            // ServiceType names this same generic type, so the host can resolve it from the
            // container.
            serviceCollection.AddSingleton<GenericActionHandlerService<AppV1ActionProcessorConfig>>();
            // The definition registers itself so the generic handler service can call back into
            // ConfigureService with the config.
            serviceCollection.AddSingleton<IActionHandlerServiceDefinition<AppV1ActionProcessorConfig>>(this);
                    
            // Handlers for Meal Planning Datum - Get By Day
            serviceCollection.AddScoped<GetByDayMealPlanningHandler>();
        }

        /// <summary>
        /// Call this function to configure action processing behaviours on the service.
        /// </summary>
        /// <param name="service">The service to configure.</param>
        /// <param name="config">The action processing configuration.</param>
        public override void ConfigureService(IActionHandlerService service, AppV1ActionProcessorConfig config)
        {
            // Action Handlers for Meal Planning Datum
            
            // Get By Day
            service.RegisterHandlerForDataObjectAction<GetByDayMealPlanningHandler, MealPlanning.MealPlanningDataObject>(
                ModuleId, "meal-planning", "get-by-day", config.GetByDayMealPlanningConfig);
        }
    }
}
