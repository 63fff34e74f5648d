/*
 * Stamps each telemetry item with the current run's system, service, subscriber and job Ids from
 * the shared telemetry context, plus any additional properties.
 */
using System.Collections.Generic;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;

namespace PELNERIX.Hosting.Telemetry;

public class ContextPropertiesInitializer : ITelemetryInitializer
{
    private readonly TelemetryContext _telemetryContext;

    public ContextPropertiesInitializer(TelemetryContext telemetryContext)
    {
        _telemetryContext = telemetryContext;
    }
    
    public void Initialize(ITelemetry telemetry)
    {
        // Ids are read when each item is initialized, so items created before
        // SetServiceRunProperties carry whatever the context held then; TryAdd keeps values
        // already on the item.
        telemetry.Context.GlobalProperties.TryAdd("SystemId", _telemetryContext.SystemId.ToString());
        telemetry.Context.GlobalProperties.TryAdd("ServiceId", _telemetryContext.ServiceId.ToString());
        telemetry.Context.GlobalProperties.TryAdd("SubscriberId", _telemetryContext.SubscriberId.ToString());
        telemetry.Context.GlobalProperties.TryAdd("JobId", _telemetryContext.JobId.ToString());

        // Additional properties never replace the four Ids or any earlier key, because TryAdd
        // skips existing keys.
        foreach (var item in _telemetryContext.AdditionalProperties)
        {
            telemetry.Context.GlobalProperties.TryAdd(item.Key, item.Value);
        }
    }
}
