using System.Text.Json.Serialization;
using Json.Schema.Generation;

namespace Connector.App.v1.MealPlanning.GetByDay;

/// <summary>
/// All three fields are required and write-only, so they are accepted as input but not returned.
/// Date stays a yyyy-MM-dd string and is not parsed here.
/// </summary>
public class GetByDayMealPlanningActionInput
{
    /// <summary>
    /// The username of the meal planner user.
    /// </summary>
    [JsonPropertyName("username")]
    [Title("Username")]
    [Description("The username of the meal planner user.")]
    [Required]
    [WriteOnly]
    public string Username { get; set; } = null!;
    
    /// <summary>
    /// The date in the format yyyy-MM-dd (e.g. 2020-06-01).
    /// </summary>
    [JsonPropertyName("date")]
    [Title("Date")]
    [Description("The date in the format yyyy-MM-dd (e.g. 2020-06-01).")]
    [Required]
    [WriteOnly]
    public string Date { get; set; } = null!;
    
    /// <summary>
    /// A hash connecting the request to the user.
    /// </summary>
    [JsonPropertyName("hash")]
    [Title("Hash")]
    [Description("A hash connecting the request to the user.")]
    [Required]
    [WriteOnly]
    public string Hash { get; set; } = null!;
}
