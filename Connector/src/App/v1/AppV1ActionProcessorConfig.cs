using System;
using PELNERIX.Hosting.Action;
using Json.Schema.Generation;
using Galmeza.Connector.SDK.Action;

namespace Connector.App.v1
{
    /// <summary>
    /// One handler config per action. Default System.Text.Json binding matches property names
    /// case-sensitively, so renaming a property changes the configuration key it reads.
    /// </summary>
    [Title("App V1 Action Processor Configuration")]
    [Description("Configuration of the data object actions for the module.")]
    public class AppV1ActionProcessorConfig
    {
        /// <summary>
        /// Create MealPlanning.
        /// </summary>
        public DefaultActionHandlerConfig CreateMealPlanningConfig { get; set; } = new ();
        
        /// <summary>
        /// Add Meal Planning.
        /// </summary>
        public DefaultActionHandlerConfig AddMealPlanningConfig { get; set; } = new ();
        
        /// <summary>
        /// Get By Day Meal Planning.
        /// </summary>
        public DefaultActionHandlerConfig GetByDayMealPlanningConfig { get; set; } = new ();
    }
}
