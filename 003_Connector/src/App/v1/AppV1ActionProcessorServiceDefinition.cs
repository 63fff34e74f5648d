using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.Action;
using Connector.App.v1.MealPlanning;
using Connector.App.v1.MealPlanning.GetByDay;

namespace Connector.App.v1;

/// <summary>
/// Action processor module; its ModuleId must stay stable for configuration lookup.
/// </summary>
public class AppV1ActionProcessorServiceDefinition : BaseActionHandlerServiceDefinition<AppV1ActionProcessorConfig>
{
    public override string ModuleId => "connector1_app_v1_actionprocessor";
    public override Type ServiceType => typeof(AppV1ActionProcessorService);

    /// <inheritdoc />
    public override void ConfigureServiceDependencies(IServiceCollection serviceCollection, string? serviceConfigJson)
    {
        // Registrations use TryAdd so an earlier registration of the same type wins.
        serviceCollection.TryAddTransient<TemplatesResponse<MealPlanningDataObject>>();
        serviceCollection.TryAddTransient<GetByDayMealPlanningAction>();
    }

    /// <inheritdoc />
    public override void ConfigureService(IActionHandlerService service, AppV1ActionProcessorConfig config)
    {
        // The host must supply this concrete service type; otherwise configuration fails fast.
        if (service is not AppV1ActionProcessorService appActionProcessorService)
        {
            throw new InvalidOperationException(
                $"Could not configure service of type {service.GetType().Name} as {nameof(AppV1ActionProcessorService)}.");
        }

        appActionProcessorService.ConfigureActionHandler(config.CreateMealPlanningConfig);
        appActionProcessorService.ConfigureActionHandler(config.AddMealPlanningConfig);
        appActionProcessorService.ConfigureActionHandler(config.GetByDayMealPlanningConfig);
    }
}
