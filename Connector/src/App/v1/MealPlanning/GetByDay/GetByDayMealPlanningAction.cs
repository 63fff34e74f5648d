/*
 * Declares the get-by-day meal planning action's input, output and failure types;
 * AppV1ActionProcessorServiceDefinition routes it to GetByDayMealPlanningHandler as
 * meal-planning/get-by-day in module app-1.
 */
using Json.Schema.Generation;
using Galmeza.Connector.SDK.Action;

namespace Connector.App.v1.MealPlanning.GetByDay;

[Description("Retrieves the meal plan for a specific day for a given user.")]
[EnableRealTimeActionProcessing(deregister: true, parallelLimit: 5, dividerLimit: 10)]
public class GetByDayMealPlanningAction: IAction<GetByDayMealPlanningActionInput, GetByDayMealPlanningActionOutput, StandardActionFailure>
{
    public bool CreateRtap => true;
    /// <summary>
    /// Each payload starts as a new empty instance, so none is null before assignment.
    /// </summary>
    public GetByDayMealPlanningActionInput ActionInput { get; set; } = new GetByDayMealPlanningActionInput();
    public GetByDayMealPlanningActionOutput ActionOutput { get; set; } = new GetByDayMealPlanningActionOutput();
    public StandardActionFailure ActionFailure { get; set; } = new StandardActionFailure();
}
