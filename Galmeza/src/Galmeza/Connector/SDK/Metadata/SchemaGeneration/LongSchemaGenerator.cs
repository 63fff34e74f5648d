/*
 * Emits long as a JSON integer with a custom "int64" Format built from the constant name;
 * SchemaBuilder registers it.
 */
using Json.Schema.Generation;
using Json.Schema;
using Json.Schema.Generation.Generators;
using Json.Schema.Generation.Intents;
using System.Text.Json;

namespace Galmeza.Connector.SDK.Metadata.SchemaGeneration;

public class LongSchemaGenerator : ISchemaGenerator
{
    private const string Int64Format = "int64";

    public bool Handles(Type type)
    {
        return type == typeof(long);
    }

    public void AddConstraints(SchemaGenerationContextBase context)
    {
        context.Intents.Add(new TypeIntent(SchemaValueType.Integer));
        context.Intents.Add(new FormatIntent(new Format(Int64Format)));
    }
}
