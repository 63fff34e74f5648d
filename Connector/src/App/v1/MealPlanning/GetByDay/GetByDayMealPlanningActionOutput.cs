using System.Text.Json.Serialization;
using Json.Schema.Generation;

namespace Connector.App.v1.MealPlanning.GetByDay
{
    /// <summary>
    /// Output of the get-by-day meal plan action; property names map to the JSON keys given in each
    /// attribute.
    /// </summary>
    public class GetByDayMealPlanningActionOutput
    {
        /// <summary>
        /// Seconds since the Unix epoch as a long, so callers convert it themselves before reading
        /// it as a calendar date.
        /// </summary>
        [JsonPropertyName("date")]
        [Description("The date as a Unix timestamp.")]
        // Stryker disable once all: Property has no business logic.
        public long Date { get; set; } = default!;

        [JsonPropertyName("day")]
        [Description("The day of the week (e.g. Monday).")]
        // Stryker disable once all: Property has no business logic.
        public string Day { get; set; } = default!;

        /// <summary>
        /// Left null by default, so an output built without items serializes "items" as null rather
        /// than an empty list.
        /// </summary>
        [JsonPropertyName("items")]
        // Stryker disable once all: Property has no business logic.
        public List<MealPlanDayItem> Items { get; set; } = default!;
    }

    /// <summary>
    /// One planned entry for the day; its own id differs from the id of the item in Value.
    /// </summary>
    public class MealPlanDayItem
    {
        [JsonPropertyName("id")]
        // Stryker disable once all: Property has no business logic.
        public int Id { get; set; } = default!;

        [JsonPropertyName("slot")]
        // Stryker disable once all: Property has no business logic.
        public int Slot { get; set; } = default!;

        [JsonPropertyName("position")]
        // Stryker disable once all: Property has no business logic.
        public int Position { get; set; } = default!;

        [JsonPropertyName("type")]
        // Stryker disable once all: Property has no business logic.
        public string Type { get; set; } = default!;

        [JsonPropertyName("value")]
        // Stryker disable once all: Property has no business logic.
        public MealPlanDayItemValue Value { get; set; } = default!;
    }

    /// <summary>
    /// Servings is a double, so fractional amounts such as 1.5 keep their value.
    /// </summary>
    public class MealPlanDayItemValue
    {
        [JsonPropertyName("id")]
        // Stryker disable once all: Property has no business logic.
        public int Id { get; set; } = default!;

        [JsonPropertyName("servings")]
        // Stryker disable once all: Property has no business logic.
        public double Servings { get; set; } = default!;

        [JsonPropertyName("title")]
        // Stryker disable once all: Property has no business logic.
        public string Title { get; set; } = default!;
    }
}
