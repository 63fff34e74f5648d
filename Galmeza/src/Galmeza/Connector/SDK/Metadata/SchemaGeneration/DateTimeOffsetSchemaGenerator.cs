/*
 * Handles tells the schema generator which type this generator claims, and AddConstraints then
 * fills that type's generation context with string and date-time intents.
 */
using System.Text.Json;
using Json.Schema;
using Json.Schema.Generation;
using Json.Schema.Generation.Generators;
using Json.Schema.Generation.Intents;

namespace Galmeza.Connector.SDK.Metadata.SchemaGeneration;

/// <summary>
/// Describes DateTimeOffset as a JSON string in the "date-time" format.
/// </summary>
public class DateTimeOffsetSchemaGenerator : ISchemaGenerator
{
    /// <summary>
    /// Adds both intents, so the emitted schema carries a string type and a date-time format.
    /// </summary>
    public void AddConstraints(SchemaGenerationContextBase context)
    {
        context.Intents.Add(new TypeIntent(SchemaValueType.String));
        context.Intents.Add(new FormatIntent(Formats.DateTime));
    }

    public bool Handles(Type type)
    {
        // Compares types exactly.
        return type == typeof(DateTimeOffset);
    }
}
