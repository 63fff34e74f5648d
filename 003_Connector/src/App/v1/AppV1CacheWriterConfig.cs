using PELNERIX.Hosting.CacheWriter;
using Json.Schema.Generation;

namespace Connector.App.v1;

/// <summary>
/// Per-object cache settings; MealPlanningConfig defaults to an empty config.
/// </summary>
[Title("App V1 Cache Writer Configuration")]
[Description("Configuration of the data object caches for the module.")]
public class AppV1CacheWriterConfig
{
    /// <summary>
    /// Config for your data entity
    /// </summary>
    public CacheWriterObjectConfig MealPlanningConfig { get; set; } = new();
}
