using System.Text.Json.Serialization;
using Json.Schema.Generation;
using Galmeza.Connector.SDK.CacheWriter;

namespace Connector.App.v1.MealPlanning;

/// <summary>
/// Id is the cache primary key, so templates with the same id collide.
/// </summary>
[PrimaryKey("id", nameof(MealPlanningDataObject.Id))]
[Description("Represents a meal planning template from the Spoonacular API.")]
public class MealPlanningDataObject
{
    [JsonPropertyName("id")]
    [Description("The unique identifier of the meal planning template.")]
    [Required]
    public required int Id { get; init; }

    [JsonPropertyName("name")]
    [Description("The name of the meal planning template.")]
    [Required]
    public required string Name { get; init; }
}

/// <summary>
/// Envelope for the templates list returned by the templates endpoint.
/// </summary>
public class TemplatesResponse<T>
{
    [JsonPropertyName("templates")]
    public IEnumerable<T>? Templates { get; init; }
}
