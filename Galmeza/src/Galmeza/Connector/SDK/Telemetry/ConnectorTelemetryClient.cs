/*
 * Adapts the Application Insights TelemetryClient to the SDK's ITelemetryClient interface,
 * forwarding exceptions and metrics together with their optional properties unchanged.
 */
using Microsoft.ApplicationInsights;
using Galmeza.Connector.SDK.Abstraction.Telemetry;
namespace Galmeza.Connector.SDK.Telemetry;

public class ConnectorTelemetryClient(TelemetryClient client) : ITelemetryClient
{
    public void TrackException(Exception exception, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null)
    {
        client.TrackException(exception, properties, metrics);
    }

    public void TrackMetric(string name, double value, IDictionary<string, string> properties = null)
    {
        client.TrackMetric(name, value, properties);
    }
}
