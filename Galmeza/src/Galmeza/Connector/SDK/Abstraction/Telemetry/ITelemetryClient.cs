using System;
using System.Collections.Generic;

namespace Galmeza.Connector.SDK.Abstraction.Telemetry;

/// <summary>
/// Provides an interface for connectors to implement telemetry that will be consumed by the hosting library
/// </summary>
/// <remarks>
/// This class is being put inside of the host namespace to prevent developers needing to add an additional namespace to their code for this.
/// </remarks>
public interface ITelemetryClient
{
    /// <summary>
    /// Track an exception that was handled of concern to a connector author
    /// </summary>
    /// <param name="exception">The exception</param>
    /// <param name="properties">Additional properties to log</param>
    /// <param name="metrics">Any metrics attached to the logging statement</param>
    void TrackException(Exception exception, IDictionary<string, string> properties = null, IDictionary<string, double> metrics = null);

    /// <summary>
    /// Track additional metrics about a connector run
    /// </summary>
    /// <param name="name">The name of the metric</param>
    /// <param name="value">The value of the metric</param>
    /// <param name="properties">Any additional properties to attach to the metric</param>
    void TrackMetric(string name, double value, IDictionary<string, string> properties = null);
}
