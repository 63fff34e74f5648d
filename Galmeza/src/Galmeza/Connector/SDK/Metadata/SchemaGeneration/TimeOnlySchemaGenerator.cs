using System.Text.Json;
using System.Text.Json.Nodes;
using Json.Schema;
using Json.Schema.Generation;
using Json.Schema.Generation.Generators;
using Json.Schema.Generation.Intents;

namespace Galmeza.Connector.SDK.Metadata.SchemaGeneration;

/// <summary>
/// Describes TimeOnly as a JSON string in the "time" format.
/// </summary>
public class TimeOnlySchemaGenerator : ISchemaGenerator
{
    public bool Handles(Type type)
    {
        return type == typeof(TimeOnly);
    }
    
    public void AddConstraints(SchemaGenerationContextBase context)
    {
        context.Intents.Add(new TypeIntent(SchemaValueType.String));
        context.Intents.Add(new FormatIntent(Formats.Time));
    }
}
