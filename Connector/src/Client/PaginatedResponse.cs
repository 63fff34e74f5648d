using System.Text.Json.Serialization;

namespace Connector.Client;

/// <summary>
/// Represents a paginated response from a client request.
/// </summary>
/// <typeparam name="TResult">Type of result</typeparam>
public class PaginatedResponse<TResult>
{
    /// <summary>
    /// Field names follow the service's JSON, so renaming a property keeps the wire name.
    /// </summary>
    [JsonPropertyName("page")]
    public int Page { get; init; }

    [JsonPropertyName("pageSize")]
    public int PageSize { get; init; }

    [JsonPropertyName("totalRecords")]
    public int TotalRecords { get; init; }

    [JsonPropertyName("totalPages")]
    public int TotalPages { get; init; }

    /// <summary>
    /// Null when the response has no items field.
    /// </summary>
    [JsonPropertyName("items")]
    public IEnumerable<TResult>? Items { get; init; }
}
