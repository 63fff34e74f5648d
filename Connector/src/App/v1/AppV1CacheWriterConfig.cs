/*
 * Holds the cache settings for the module's single data object; AppV1CacheWriterServiceDefinition
 * deserializes it from the service JSON and hands MealPlanningConfig to the MealPlanningDataReader
 * registration.
 */
using System.Text.Json;
using PELNERIX.Hosting.CacheWriter;
using Json.Schema.Generation;
using Galmeza.Connector.SDK.CacheWriter;

namespace Connector.App.v1
{
    [Title("App V1 Cache Writer Configuration")]
    [Description("Configuration of the data object caches for the module.")]
    public class AppV1CacheWriterConfig : ICacheWriterServiceConfig
    {
        /// <summary>
        /// Gets or sets the meal planning config.
        /// </summary>
        public CacheWriterObjectConfig MealPlanningConfig { get; set; } = new ();
    }
}
