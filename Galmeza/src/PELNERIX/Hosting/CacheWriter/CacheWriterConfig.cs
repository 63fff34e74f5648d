using System;
using System.Text.Json.Serialization;
using Json.Schema.Generation;

namespace PELNERIX.Hosting.CacheWriter;

public class CacheWriterConfig
{
}

/// <summary>
/// Minimal per-object setting: whether the object is uploaded at all.
/// </summary>
public class CacheWriterObjectConfig : ICacheWriterObjectConfig
{
    /// <summary>
    /// Indicates if we should always upload the data object or not. This can be set to false to direct the connector
    /// to not upload this object. This will only apply to the initial connector run, as deltas and incremental runs
    /// will only upload data changes whenever possible.
    /// </summary>
    public bool UploadObject { get; set; }
}

/// <summary>
/// Per-object settings for connectors that can filter the initial run by a modified date.
/// </summary>
public class ModifiedSinceCacheWriteConfig : IModifiedSinceCacheWriteConfig, ICacheWriterObjectConfig
{
    /// <summary>
    /// Indicates if we should always upload the data object or not. This can be set to false to direct the connector
    /// to not upload this object. This will only apply to the initial connector run, as deltas and incremental runs
    /// will only upload data changes whenever possible.
    /// </summary>
    [Title("Cache Write this Data Object")]
    public bool UploadObject { get; set; }
    
    /// <summary>
    /// Indicates if this data object should include a modified since filter on the initial run. This option can be
    /// combined with the IncrementalCacheWriterConfig to switch-up the cache writer logic from retrieving all data on
    /// the initial run, then using a cursor or timestamp filter to bring in data incrementally, stopping on the first
    /// run and continuing from the latest record modified.
    ///
    /// Optionally, you can leave the EnableModifiedSince config as False here, and just add the
    /// IncrementalCacheWriterConfig to instead cache write all data on every run. You may need to do this if you
    /// change a connector config value that may adjust historical data in a way that would not be caught by the
    /// connector's incremental logic. For example, changing a field config from one to another with different
    /// data mapping.
    ///
    /// The connector would still be labelled as an Incremental connector in this mode, because even though a full
    /// set of data is cache written on every run, the historical record is kept with no gaps in the cache.
    ///
    /// If you use the modified date as your incremental timestamp (see IncrementalCacheWriterConfig), this option would
    /// be recommended so that you only have to cache write the top-level objects, since records are updated on
    /// child-linked objects modified changes too.
    ///
    /// Another example where this mode would be necessary is in some scenarios if the data is being queried via
    /// MS-Graph API, which has some complications around its delta query implementations. For very deeply linked
    /// data, the complexity of doing filter by modified date may be an issue, and this pattern of doing this approach
    /// would allow a cache writer to implement the modified date filter for top-level objects only.
    /// </summary>
    public virtual bool EnableModifiedSince { get; set; }
}

/// <summary>
/// Incremental mode always has the modified-since filter on; the override ignores any stored value
/// and is never written to or read from JSON.
/// </summary>
public class IncrementalCacheWriterConfig : ModifiedSinceCacheWriteConfig, IIncrementalCacheWriterConfig
{
    /// <summary>
    /// Indicates the cache writer has a timestamp mechanism that it can filter the current data set to bring back
    /// only changed data.
    /// </summary>
    [Title("Enable Incremental Cache Writer")]
    [JsonIgnore(Condition = JsonIgnoreCondition.Always)]
    public override bool EnableModifiedSince => true;

    /// <summary>
    /// The last cursor value or timestamp logged by the connector. This can be modified to use a new checkpoint for the
    /// next run if needed.
    /// </summary>
    [Nullable(true)]
    [Description("The last cursor value or timestamp logged by the connector. This can be modified to use a new checkpoint for the next run if needed.")]
    public string Checkpoint { get; set; }
}
