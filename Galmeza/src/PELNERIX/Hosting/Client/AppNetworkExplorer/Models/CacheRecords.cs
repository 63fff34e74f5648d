using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PELNERIX.Hosting.Client.AppNetworkExplorer.Models;

/// <summary>
/// Cache records request v2 class.
/// </summary>
public class CacheRecordsRequestV2
{
    /// <summary>
    /// Gets or sets the subscriber identifier.
    /// </summary>
    public long SubscriberId { get; set; }

    /// <summary>
    /// Gets or sets the data object identifier.
    /// </summary>
    public long DataObjectId { get; set; }

    /// <summary>
    /// Gets or sets the record limit.
    /// </summary>
    public int? RecordLimit { get; set; }

    /// <summary>
    /// Gets or sets the start date for modified records.
    /// </summary>
    public string StartModifiedDate { get; set; }

    /// <summary>
    /// Gets or sets the end date for modified records.
    /// </summary>
    public string EndModifiedDate { get; set; }

    /// <summary>
    /// Gets or sets the filters to apply.
    /// </summary>
    public IEnumerable<ExplorerFilter> Filters { get; set; }

    /// <summary>
    /// Gets or sets the properties to select.
    /// </summary>
    public IEnumerable<string> SelectProperties { get; set; }

    /// <summary>
    /// Gets or sets the continuation token for paginated results
    /// </summary>
    public string ContinuationToken { get; set; }
}

/// <summary>
/// Cache records response v2 class.
/// </summary>
public class CacheRecordsResponseV2<T>
{
    /// <summary>
    /// Gets or sets the request identifier.
    /// </summary>
    [JsonPropertyName("_rid")]
    public string RequestId { get; set; }

    /// <summary>
    /// Gets or sets the continuation token for paginated results
    /// </summary>
    public string ContinuationToken { get; set; }

    /// <summary>
    /// Gets or sets the items.
    /// </summary>
    [JsonPropertyName("Documents")]
    public IEnumerable<T> Items { get; set; }

    /// <summary>
    /// Gets or sets the count.
    /// </summary>
    [JsonPropertyName("_count")]
    public int Count { get; set; }
}
