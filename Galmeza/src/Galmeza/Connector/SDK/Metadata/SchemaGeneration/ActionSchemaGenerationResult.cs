/*
 * Carries the four JSON schemas produced for an action (definition, input, output and failure),
 * each required at construction.
 */
using System.Text.Json;
using Json.Schema;
using Json.Schema.Generation;

namespace Galmeza.Connector.SDK.Metadata.SchemaGeneration;

public class ActionSchemaGenerationResult
{
    public required JsonSchema DefinitionSchema { get; init; }
    public required JsonSchema InputSchema { get; init; }
    public required JsonSchema OutputSchema { get; init; }
    public required JsonSchema FailureSchema { get; init; }
}
