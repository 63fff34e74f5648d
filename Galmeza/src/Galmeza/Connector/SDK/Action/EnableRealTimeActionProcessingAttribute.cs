using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Metadata.Actions;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Galmeza.Connector.SDK.Action;

/// <summary>
///     Attribute to register realtime processing for this connector service definition
/// </summary>
public class EnableRealTimeActionProcessingAttribute : Attribute
{
    /// <summary>
    /// Null-valued members are left out of the serialized configuration, so the limits only appear
    /// when they hold a value.
    /// </summary>
    private readonly JsonSerializerOptions _options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// Nullable so they can be left out of the configuration, though the constructor always sets
    /// them (defaults 5 and 10).
    /// </summary>
    private int? ParallelLimit { get; init; }
    private int? DividerLimit { get; init; }
    /// <summary>
    /// Written into the configuration as "version" and always 2, as nothing in this class changes
    /// it.
    /// </summary>
    private int Version { get; init; } = 2;
    private bool Deregister { get; init; }

    /// <summary>
    /// Attribute to register realtime processing for this connector service definition
    /// </summary>
    /// <param name="deregister"></param>
    /// <param name="parallelLimit"></param>
    /// <param name="dividerLimit"></param>
    public EnableRealTimeActionProcessingAttribute(bool deregister = false, int parallelLimit = 5, int dividerLimit = 10)
    {
        Deregister = deregister;
        ParallelLimit = parallelLimit;
        DividerLimit = dividerLimit;
    }

    /// <summary>
    /// Convert the EnableRealTimeActionProcessingAttribute to RealTimeActionProcessingMetadata
    /// </summary>
    /// <param name="serviceName"></param>
    /// <param name="dataObjectName"></param>
    /// <param name="actionName"></param>
    /// <returns></returns>
    public RealTimeActionProcessingMetadata? ToMetadata(string serviceName, string dataObjectName, string actionName)
    {
        // Without a service name there is nothing to register, so no metadata is produced.
        if (string.IsNullOrWhiteSpace(serviceName)) return null;
        // The realTimeMap key joins action and data object names with a "Config" suffix, e.g.
        // "create" + "invoice" gives "createinvoiceConfig", and switches queued processing on for
        // that entry.
        return new RealTimeActionProcessingMetadata
        {
            Configuration = JsonSerializer.SerializeToDocument
            (
              new
              {
                  serviceName,
                  realTimeMap = new Dictionary<string, object> { { actionName + dataObjectName + "Config", new { ProcessQueuedEvent = true } } },
                  version = Version,
                  parallelLimit = ParallelLimit,
                  dividerLimit = DividerLimit
              }
              , _options)
            ,
            Deregister = Deregister
        };
    }
}
