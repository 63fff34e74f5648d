/*
 * Makes schema generation describe DateOnly as a JSON string with the "date" format; it takes
 * effect once it is registered, as SchemaBuilder does.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Json.Schema;
using Json.Schema.Generation;
using Json.Schema.Generation.Generators;
using Json.Schema.Generation.Intents;

namespace Galmeza.Connector.SDK.Metadata.SchemaGeneration;

public class DateOnlySchemaGenerator : ISchemaGenerator
{
    public bool Handles(Type type)
    {
        return type == typeof(DateOnly);
    }
    
    public void AddConstraints(SchemaGenerationContextBase context)
    {
        context.Intents.Add(new TypeIntent(SchemaValueType.String));
        context.Intents.Add(new FormatIntent(Formats.Date));
    }
}
