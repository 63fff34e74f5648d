/*
 * Applies one fixed JsonSerializerOptions to a chosen set of types by creating
 * CustomSerializerOptionsConverter instances bound to those options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galmeza.Connector.SDK.Metadata.SchemaGeneration;

public class CustomSerializerOptionsFactory : JsonConverterFactory
{
    private readonly HashSet<Type> _optInTypes;
    private readonly JsonSerializerOptions _options;

    public CustomSerializerOptionsFactory(JsonSerializerOptions options, params Type[] optInTypes)
    {
        _options = options;
        _optInTypes = optInTypes.ToHashSet();
    }

    public override bool CanConvert(Type typeToConvert)
    {
        // Matches exact types only, so subclasses of an opt-in type and Nullable<T> wrappers
        // around it are not claimed; duplicate opt-in types collapse in the set.
        return _optInTypes.Contains(typeToConvert);
    }

    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        return new CustomSerializerOptionsConverter(_options);
    }
}
