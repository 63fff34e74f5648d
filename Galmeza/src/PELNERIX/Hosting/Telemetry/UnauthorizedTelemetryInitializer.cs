using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace PELNERIX.Hosting.Telemetry;

/// <summary>
/// Marks dependency calls answered 401 Unauthorized as successful: the caller renews its token and
/// retries, so such an answer is not a failure of the run.
/// </summary>
public class UnauthorizedTelemetryInitializer : ITelemetryInitializer
{
    public void Initialize(ITelemetry telemetry)
    {
        if (telemetry is DependencyTelemetry { ResultCode: "401" } dependency)
        {
            dependency.Success = true;
        }
    }
}
