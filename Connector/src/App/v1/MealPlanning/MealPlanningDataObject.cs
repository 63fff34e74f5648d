/*
 * Defines the meal planning record that MealPlanningDataReader yields for caching; the PrimaryKey
 * attribute binds the key name id to the Id property.
 */
using System.Text.Json.Serialization;
using Json.Schema.Generation;
using Galmeza.Connector.SDK.CacheWriter;

namespace Connector.App.v1.MealPlanning;

/// <summary>
/// Represents a meal planning template from the Spoonacular API.
/// </summary>
[PrimaryKey("id", nameof(Id))]
[Description("Represents a meal planning template from the Spoonacular API.")]
public class MealPlanningDataObject
{
    /// <summary>
    /// Required and init-only: set once at creation, never changed after.
    /// </summary>
    [JsonPropertyName("id")]
    [Description("The unique identifier of the meal planning template.")]
    [Required]
    public required int Id { get; init; }
    
    [JsonPropertyName("name")]
    [Description("The name of the meal planning template.")]
    [Required]
    public required string Name { get; init; }
}
