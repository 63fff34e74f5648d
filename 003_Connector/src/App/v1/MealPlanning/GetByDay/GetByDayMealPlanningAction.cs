using Connector.Client;
using PELNERIX.Hosting.Action;
using PELNERIX.Hosting.CacheWriter;
using Json.Schema.Generation;
using System.Text.Json.Serialization;
using Galmeza.Connector.SDK.Action;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Hosting.Configuration;

namespace Connector.App.v1.MealPlanning.GetByDay;

/// <summary>
/// Real-time processing is disabled; 5 and 10 are passed to the attribute as given.
/// </summary>
[Description("Retrieves the meal plan for a specific day for a given user.")]
[EnableRealTimeActionProcessing(false, 5, 10)]
public class GetByDayMealPlanningAction : IStandardAction<GetByDayMealPlanningActionInput, GetByDayMealPlanningActionOutput>
{
    public GetByDayMealPlanningActionInput? ActionInput { get; set; }
    public GetByDayMealPlanningActionOutput? ActionOutput { get; set; }
    public StandardActionFailure? ActionFailure { get; set; }
    public bool CreateRtap => false;
    
    /// <summary>
    /// Returns null both for API errors and other failures; only the latter set ActionFailure.
    /// </summary>
    public async Task<GetByDayMealPlanningActionOutput?> HandleAction()
    {
        if (ActionInput == null)
        {
            // Missing input is raised rather than reported as an ActionFailure.
            throw new InvalidOperationException("Input is required");
        }

        var username = ActionInput.Username;
        var date = ActionInput.Date;
        var hash = ActionInput.Hash;

        // The host instance token cancels the request when the host shuts down.
        var cancellationToken = ActionContext.HostInstanceToken;

        var tsApiClient = ActionContext.GetService<ITargetSystemApiClient>();

        try
        {
            //The username to get the meal plan for
            //The date in the format yyyy-MM-dd (e.g. 2020-06-01)
            //A hash connecting the request to the user. Needed since you can't generate a meal plan for someone else.
            var apiResponse =
                await tsApiClient.GetByDay<MealPlanningDataObject>($"mealplanner/{username}/{date}/{hash}",
                    cancellationToken);
            // Data is null if the body deserializes to null.
            return await Task.FromResult(new GetByDayMealPlanningActionOutput
            {
                Data = apiResponse.Data
            });
        }
        catch (ApiException)
        {
            // A non-200 status yields a null output with no ActionFailure set.
            return null;
        }
        catch (Exception ex)
        {
            // Other errors are recorded as connector failures with the exception message.
            ActionFailure = new StandardActionFailure(ex.Message, ActionContext.ActionFailureReason.Connector);
            return null;
        }
    }
}

/// <summary>
/// All three values go into the URL path unescaped, so they must be path-safe.
/// </summary>
public class GetByDayMealPlanningActionInput
{
    
    [Title("Username")][WriteOnly]
    [JsonPropertyName("username")] 
    [Description("The username of the meal planner user.")]
    [Required]
    public string Username { get; set; }
    
    /// <summary>
    /// Passed through unparsed; the format is not checked here.
    /// </summary>
    [Title("Date")][WriteOnly]
    [JsonPropertyName("date")] 
    [Description("The date in the format yyyy-MM-dd (e.g. 2020-06-01).")]
    [Required]
    public string Date { get; set; }
    
    [Title("Hash")][WriteOnly]
    [JsonPropertyName("hash")]
    [Description("A hash connecting the request to the user.")]
    [Required]
    public string Hash { get; set; }
}

/// <summary>
/// The object returned for the retrieved meal plan.
/// </summary>
public class GetByDayMealPlanningActionOutput
{
    [JsonPropertyName("data")]
    [Title("Data")]
    [Description("The retrieved meal plan for a specific day.")]
    [Required]
    public MealPlanningDataObject? Data { get; set; }
}
