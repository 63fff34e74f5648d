/*
 * Serializes and deserializes values with a JsonSerializerOptions captured at construction,
 * ignoring the options that the serializer passes in.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galmeza.Connector.SDK.Metadata.SchemaGeneration;

public class CustomSerializerOptionsConverter : JsonConverter<object>
{
    private readonly JsonSerializerOptions _options;

    public CustomSerializerOptionsConverter(JsonSerializerOptions options)
    {
        _options = options;
    }

    public override object? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return JsonSerializer.Deserialize(ref reader, typeToConvert, _options);
    }

    public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
    {
        // Passes the runtime type rather than object, so the members of the actual derived type
        // are written.
        JsonSerializer.Serialize(writer, value, value.GetType(), _options);
    }
}
