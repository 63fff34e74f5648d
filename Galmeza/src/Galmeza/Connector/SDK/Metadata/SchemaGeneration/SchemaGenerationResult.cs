/*
 * Outcome of GenerateJsonSchema: a schema on success, otherwise an error message or the
 * circular-reference flag.
 */
using Json.Schema;

namespace Galmeza.Connector.SDK.Metadata.SchemaGeneration;

public class SchemaGenerationResult
{
    public bool IsSuccessful { get; init; }
    public bool HasCircularReferences { get; init; }
    public JsonSchema? Schema { get; init; }
    public string? ErrorMessage { get; init; }
}
