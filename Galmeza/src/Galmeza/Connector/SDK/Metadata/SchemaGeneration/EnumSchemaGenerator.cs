/*
 * Builds the schema for every enum type. It maps each member to a JSON name and a value, then
 * emits either the string names or the raw serialized values, depending on whether the enum type
 * itself carries a JsonStringEnumConverter attribute.
 */
using Json.Schema;
using Json.Schema.Generation;
using Json.Schema.Generation.Generators;
using Json.Schema.Generation.Intents;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Galmeza.Connector.SDK.Metadata.SchemaGeneration;

public class EnumSchemaGenerator : ISchemaGenerator
{
    public bool Handles(Type type)
    {
        return type.IsEnum;
    }

    public void AddConstraints(SchemaGenerationContextBase context)
    {
        // Names and values are paired by index, which holds because Enum.GetNames and
        // Enum.GetValues list members in the same order. Two members that map to the same JSON
        // name make ToDictionary throw.
        var namesMapper = Enum.GetNames(context.Type)
            .Select((name, i) =>
            {
                var enumMember = context.Type.GetMember(name).FirstOrDefault();
                var jsonNameAttribute = enumMember?.GetCustomAttribute<JsonStringEnumMemberNameAttribute>();
                var enumMemberAttribute = enumMember?.GetCustomAttribute<EnumMemberAttribute>();
                return new
                {
                    Name = jsonNameAttribute?.Name ?? enumMemberAttribute?.Value ?? name,
                    Value = Enum.GetValues(context.Type).GetValue(i) ?? 0
                };
            })
            .ToDictionary(x => x.Name, x => x.Value);

        // Only a JsonStringEnumConverter attribute on the enum type selects names. For example,
        // [EnumMember(Value = "open")] Open = 1, Closed = 2 yields ["open", "Closed"] here and [1,
        // 2] otherwise, since default options write enums as numbers.
        if (context.Type.GetCustomAttribute<JsonConverterAttribute>()?.ConverterType ==
            typeof(JsonStringEnumConverter))
        {
            context.Intents.Add(new TypeIntent(SchemaValueType.String));
            context.Intents.Add(new EnumIntent(namesMapper.Keys.ToArray()));
        }
        else
        {
            context.Intents.Add(new RawEnumIntent(namesMapper.Values.Select(s =>
                    JsonNode.Parse(JsonSerializer.SerializeToUtf8Bytes(s)))
                .ToArray()));
        }
    }
}
