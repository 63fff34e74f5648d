/*
 * Turns CLR types into JSON schemas through the JsonSchema.Net generator, using the custom
 * generators and the nullable-enum refiner. GetJsonSchema and GetJsonSchemaObject build straight
 * from the type. GenerateJsonSchema first walks the type's public properties to reject JSON DOM
 * types and to detect circular references, then builds the schema and turns any generation
 * exception into a failed SchemaGenerationResult. Every build shares the configuration created in
 * the constructor.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using Json.Schema;
using Json.Schema.Generation;
using Json.More;
using Json.Schema.Generation.Generators;

namespace Galmeza.Connector.SDK.Metadata.SchemaGeneration;

public class SchemaBuilder : ISchemaBuilder
{
    /// <summary>
    /// JSON DOM types that GenerateJsonSchema refuses; they are matched exactly, after
    /// Nullable&lt;T&gt; is unwrapped.
    /// </summary>
    private readonly Type[] _unsupportedTypes = [typeof(JsonElement), typeof(JsonDocument), typeof(System.Text.Json.Nodes.JsonNode)];

    public SchemaBuilder()
    {
        // GeneratorRegistry is static, so these registrations repeat on every construction and
        // apply beyond this instance.
        GeneratorRegistry.Register(new DateTimeOffsetSchemaGenerator());
        GeneratorRegistry.Register(new EnumSchemaGenerator());
        GeneratorRegistry.Register(new LongSchemaGenerator());
        GeneratorRegistry.Register(new DateOnlySchemaGenerator());
        GeneratorRegistry.Register(new TimeOnlySchemaGenerator());

        _config = new SchemaGeneratorConfiguration
        {
            Optimize = false,
            Refiners = { new EnumNullableRefiner() }
        };
    }

    private readonly SchemaGeneratorConfiguration _config;

    public JsonDocument GetJsonSchema(Type objectType)
    {
        // This path does no validation, so circular or unsupported types go straight to the
        // generator.
        return GetJsonSchemaObject(objectType).ToJsonDocument();
    }

    public JsonSchema GetJsonSchemaObject(Type objectType)
    {
        return new JsonSchemaBuilder().FromType(objectType, _config).Build();
    }

    public SchemaGenerationResult GenerateJsonSchema(Type objectType)
    {
        var (hasCircularReferences, hasUnsupportedType, types) = ValidateTypeForSchemaGeneration(objectType);

        // Unsupported types are reported before circularity; for example, a JsonElement? property
        // gives "Unsupported type(s) found: JsonElement".
        if (hasUnsupportedType)
        {
            return new SchemaGenerationResult
            {
                IsSuccessful = false,
                ErrorMessage = $"Unsupported type(s) found: {string.Join(", ", types.Select(a => a.Name))}"
            };
        }

        if (hasCircularReferences)
        {
            // A circular type yields a failure with neither ErrorMessage nor Schema, so callers
            // must check HasCircularReferences.
            return new SchemaGenerationResult
            {
                IsSuccessful = false,
                HasCircularReferences = true
            };
        }

        try
        {
            var schemaBuilder = new JsonSchemaBuilder();
            return new SchemaGenerationResult
            {
                IsSuccessful = true,
                Schema = schemaBuilder.FromType(objectType, _config).Build()
            };
        }
        catch (Exception ex)
        {
            // A generation exception is returned as the failure's ErrorMessage instead of being
            // thrown.
            return new SchemaGenerationResult
            {
                IsSuccessful = false,
                ErrorMessage = ex.Message
            };
        }
    }

    private (bool hasCircularReferences, bool hasUnsupportedType, Type[] types)
        ValidateTypeForSchemaGeneration(Type type)
    {
        HashSet<Type> visited = [];
        Stack<Type> stack = [];
        var hasCircularReference = WalkAllProperties(type, visited, stack);
        // Unsupported types are detected only through the visited set that the walk fills.
        var unsupportedTypes = visited.Where(a => _unsupportedTypes.Contains(a)).ToArray();
        return (hasCircularReference, unsupportedTypes.Length > 0, unsupportedTypes);
    }

    /// <summary>
    /// Walks all properties of a type and adds them to the visited set.
    /// If a type is already on the current path, it has a circular reference.
    /// Discard and mark as circular reference so we can just use the object serializer to handle this case.
    /// </summary>
    /// <param name="type"></param>
    /// <param name="visited"></param>
    /// <param name="stack"></param>
    /// <returns></returns>
    private bool WalkAllProperties(Type type, HashSet<Type> visited, Stack<Type> stack)
    {
        // The path check must come before the visited check, because a type on the stack is also
        // in visited and would otherwise return false and hide the cycle. For example, if A has a
        // B property and B has an A property, A and B are pushed and then A is found on the stack.
        if (stack.Contains(type))
        {
            return true;
        }

        if (!visited.Add(type))
        {
            // A type reached again on another path, such as two properties of the same type, is
            // not walked twice and does not count as a cycle.
            return false;
        }

        stack.Push(type);
        foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            var propType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (_unsupportedTypes.Contains(propType))
            {
                visited.Add(propType);
            }

            // For generic types only the type arguments are walked, not the generic type's own
            // properties, so List<Order> walks Order.
            if (propType.IsGenericType)
            {
                // Handle generic types (e.g., List<T>, Dictionary<TKey, TValue>).
                foreach (var genericArg in propType.GetGenericArguments())
                {
                    if (WalkAllProperties(genericArg, visited, stack))
                    {
                        return true;
                    }
                }
            }
            else if (propType.IsArray)
            {
                // Handle array types.
                var elementType = propType.GetElementType();
                if (elementType != null && WalkAllProperties(elementType, visited, stack))
                {
                    return true;
                }
            }
            else if (!propType.IsValueType && propType != typeof(string))
            {
                // Recursively validate non-primitive types.
                if (WalkAllProperties(propType, visited, stack))
                {
                    return true;
                }
            }
        }

        // Popping on the way out keeps a type reached on a sibling path from being mistaken for a
        // cycle.
        stack.Pop();
        return false;
    }

    [Obsolete("This method is deprecated, use JsonSerializer instead.")]
    private static string ToJsonString(JsonDocument jdoc)
    {
        using var stream = new MemoryStream();
        var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = false // Set to true for pretty-printing
        });

        jdoc.WriteTo(writer);
        writer.Flush();

        return Encoding.UTF8.GetString(stream.ToArray());
    }
}
