using System.Text.Json;
using Json.Schema;
using NJsonSchema;

namespace Galmeza.Connector.SDK.Metadata.SchemaGeneration;

/// <summary>
/// Defines the contract for schema builder - a class to build an equivalent json schema definition for C# classes.
/// </summary>
public interface ISchemaBuilder
{
    /// <summary>
    /// Returns the JSON Schema for any given C# class
    /// </summary>
    /// <param name="objectType">The C# class to build for</param>
    /// <returns></returns>
    /// <remarks>
    /// Note that this is a JSON Document and not the older NJsonSchema-based JsonSchema object
    /// This is because a Microsoft-owned library is becoming the load-bearing class for this function
    /// and this is the most simple way to return the default Json Document object
    /// </remarks>
    public JsonDocument GetJsonSchema(System.Type objectType);

    /// <summary>
    /// Returns a <see cref="Json.Schema.JsonSchema"/> object for any given C# class
    /// </summary>
    /// <param name="objectType"></param>
    /// <returns></returns>
    public Json.Schema.JsonSchema GetJsonSchemaObject(System.Type objectType);

    /// <summary>
    /// Extends on <see cref="GetJsonSchema"/> by also returning a success or failure value
    /// </summary>
    /// <param name="objectType"></param>
    /// <returns></returns>
    SchemaGenerationResult GenerateJsonSchema(System.Type objectType);
}
