/*
 * A keyword intent that writes the given JSON nodes verbatim as the enum keyword, so numbers and
 * null can be allowed values; the enum generator and the nullable-enum refiner create it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Json.More;
using Json.Schema;
using Json.Schema.Generation;
using Json.Schema.Generation.Intents;

namespace Galmeza.Connector.SDK.Metadata.SchemaGeneration;

public class RawEnumIntent : ISchemaKeywordIntent
{
    public RawEnumIntent(IEnumerable<JsonNode?> names)
    {
        Names = names;
    }

    public IEnumerable<JsonNode?> Names { get; init; }

    public void Apply(JsonSchemaBuilder builder)
    {
        builder.Enum(Names);
    }
}
