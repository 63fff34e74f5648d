using Json.Schema.Generation;
using Galmeza.Connector.SDK.Action;

namespace Connector.App.v1;

/// <summary>
/// Each handler config is passed to ConfigureActionHandler in order; a new action needs a property
/// here and a matching call.
/// </summary>
[Title("App V1 Action Processor Configuration")]
[Description("Configuration of the data object actions for the module.")]
public class AppV1ActionProcessorConfig
{
    public DefaultActionHandlerConfig CreateMealPlanningConfig { get; set; } = new();
    public DefaultActionHandlerConfig AddMealPlanningConfig { get; set; } = new();
    public DefaultActionHandlerConfig GetByDayMealPlanningConfig { get; set; } = new();
}
