using System.Collections.Generic;
using System.Text.Json.Serialization;
using Json.Schema.Generation;

namespace Connector.App.v1.MealPlanning.GetByDay;

/// <summary>
/// Date comes back as a Unix timestamp number, while the input takes a yyyy-MM-dd string.
/// </summary>
public class GetByDayMealPlanningActionOutput
{
    /// <summary>
    /// The date as a Unix timestamp.
    /// </summary>
    [JsonPropertyName("date")]
    [Description("The date as a Unix timestamp.")]
    public long Date { get; set; }
    
    /// <summary>
    /// The day of the week (e.g. Monday).
    /// </summary>
    [JsonPropertyName("day")]
    [Description("The day of the week (e.g. Monday).")]
    public string Day { get; set; } = null!;
    
    /// <summary>
    /// Items starts null, not empty, until it is assigned.
    /// </summary>
    [JsonPropertyName("items")]
    public List<MealPlanDayItem> Items { get; set; } = null!;
}
