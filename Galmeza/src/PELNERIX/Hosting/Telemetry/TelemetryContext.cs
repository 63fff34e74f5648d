namespace PELNERIX.Hosting.Telemetry;

/// <summary>
/// The ids of the current run, and extra properties, that ContextPropertiesInitializer stamps on
/// every telemetry item.
/// </summary>
public class TelemetryContext
{
    public int SystemId { get; set; }
    public int ServiceId { get; set; }
    public int SubscriberId { get; set; }
    public Guid JobId { get; set; }
    public IDictionary<string, string> AdditionalProperties { get; } = new Dictionary<string, string>();
}
