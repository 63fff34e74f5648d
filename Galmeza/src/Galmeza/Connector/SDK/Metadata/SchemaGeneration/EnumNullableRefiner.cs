/*
 * Lets enum properties marked nullable accept null in generated object schemas by rebuilding each
 * such property's enum intent with null prepended. ShouldRun tests the same condition that Run
 * filters on: the property has an EnumIntent or RawEnumIntent and a NullableAttribute whose
 * IsNullable is true. SchemaBuilder adds this refiner to its configuration.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Json.Schema;
using Json.Schema.Generation;
using Json.Schema.Generation.Intents;

namespace Galmeza.Connector.SDK.Metadata.SchemaGeneration;

public class EnumNullableRefiner : ISchemaRefiner
{
    public bool ShouldRun(SchemaGenerationContextBase context)
    {
        // SingleOrDefault gives null when there is no PropertiesIntent and throws when there are
        // several, so only contexts with exactly one are refined.
        if (context.Intents.SingleOrDefault(a => a is PropertiesIntent) is not PropertiesIntent propertiesIntent)
        {
            return false;
        }

        foreach (var property in propertiesIntent.Properties)
        {
            if (property.Value.Intents.Any(a => a is EnumIntent or RawEnumIntent))
            {
                if (property.Value.GetAttributes().Any(a => a is NullableAttribute { IsNullable: true }))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public void Run(SchemaGenerationContextBase context)
    {
        if (context.Intents.SingleOrDefault(a => a is PropertiesIntent) is not PropertiesIntent propertiesIntent)
        {
            return;
        }

        foreach (var property in propertiesIntent.Properties.Where(w =>
                     w.Value.Intents.Any(a => a is EnumIntent or RawEnumIntent) &&
                     w.Value.GetAttributes().Any(a => a is NullableAttribute { IsNullable: true })))
        {
            // RawEnumIntent is checked first, and a property holding one is not inspected for an
            // EnumIntent.
            RawEnumIntent? rawEnumIntent =
                property.Value.Intents.SingleOrDefault(s => s is RawEnumIntent) as RawEnumIntent;
            if (rawEnumIntent != null)
            {
                // Properties whose list already contains null are skipped, so a repeated run adds
                // null only once; for example [1, 2] becomes [null, 1, 2].
                if (!rawEnumIntent.Names.Any(a => a is null))
                {
                    var names = new List<JsonNode?> { null };
                    names.AddRange(rawEnumIntent.Names);
                    var newRawEnumIntent = new RawEnumIntent(names);
                    // The intent is swapped by removing it and then adding the new one, so the new
                    // intent ends up last in the list.
                    property.Value.Intents.Remove(rawEnumIntent);
                    property.Value.Intents.Add(newRawEnumIntent);
                }
            }
            else
            {
                var enumIntent =
                    property.Value.Intents.SingleOrDefault(s => s is EnumIntent) as EnumIntent;
                if (enumIntent is not null)
                {
                    // Values come from Names serialized to JSON nodes, otherwise from the private
                    // field, otherwise from an empty list; an empty source leaves the enum as just
                    // [null].
                    var values = enumIntent.Names?.Select(s =>
                                 {
                                     return JsonNode.Parse(JsonSerializer.SerializeToUtf8Bytes(s));
                                 })
                                 .ToList() ??
                                 GetPrivateValues(enumIntent) ?? [];
                    if (!values.Any(a => a is null))
                    {
                        var names = new List<JsonNode?> { null };
                        names.AddRange(values.Select(s => JsonNode.Parse(JsonSerializer.SerializeToUtf8Bytes(s))));
                        var newEnumIntent = new EnumIntent(names.ToArray());
                        property.Value.Intents.Remove(enumIntent);
                        property.Value.Intents.Add(newEnumIntent);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads EnumIntent's non-public _values field by reflection, returning null if the field is
    /// absent or is not a List&lt;JsonNode?&gt;.
    /// </summary>
    private List<JsonNode?>? GetPrivateValues(EnumIntent enumIntent)
    {
        var field = typeof(EnumIntent).GetField("_values", BindingFlags.Instance | BindingFlags.NonPublic);
        return field?.GetValue(enumIntent) as List<JsonNode?>;
    }
}
