using System.Text.Json;

namespace PELNERIX.Hosting.CacheWriter;

/// <summary>
/// Settings for one cache writer run.
/// </summary>
public class CacheWriterServiceRunConfiguration
{
    public string? DataObjectPath { get; set; }
    /// <summary>
    /// When true, the run does not use change detection.
    /// </summary>
    public bool SkipChangeDetection { get; set; }
    public TriggerSource TriggeredBy { get; set; }
    /// <summary>
    /// Optional JSON filters; null when none are given.
    /// </summary>
    public JsonDocument? Filters { get; set; }
}

public class TriggerSource
{
    /// <summary>
    ///  The type of what triggered this cache writer run
    /// </summary>
    public TriggerType Type { get; set; }

    /// <summary>
    /// The command id that triggered this cache writer run.
    /// </summary>
    public Guid Id { get; set; }
}
