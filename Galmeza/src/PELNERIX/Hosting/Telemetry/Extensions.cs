/*
 * Telemetry helpers: one copies a run message's Ids into the shared telemetry context that the
 * initializer reads, and the other sends a timestamped metric tagged with the data object path,
 * service name, subscriber Id and job Id from the host context.
 */
using System;
using PELNERIX.Hosting.CacheWriter;
using PELNERIX.Hosting.ServiceRun;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;

namespace PELNERIX.Hosting.Telemetry;

public static class Extensions
{
    /// <summary>
    /// Reads .Value on each nullable Id, so the message must carry all four; RunService checks them
    /// before calling this.
    /// </summary>
    public static void SetServiceRunProperties(this TelemetryContext context, ServiceRunMessage runMessage)
    {
        context.SubscriberId = runMessage.SubscriberId.Value;
        context.JobId = runMessage.JobId.Value;
        context.ServiceId = runMessage.ServiceId.Value;
        context.SystemId = runMessage.SystemId.Value;
    }

    public static void SendTelemetryMetric(
        this TelemetryClient telemetryClient,
        string metricName,
        IHostContext hostContext,
        DataReaderInfo readerInfo)
    {
        telemetryClient.TrackMetric(new MetricTelemetry
        {
            Name = metricName,
            Properties =
            {
                { "DataObjectPath", readerInfo.DataObjectPath.ToString() },
                { "ServiceName", hostContext.GetService().ServiceName },
                { "SubscriberId", hostContext.GetSubscriber().Id.ToString() },
                { "JobId", hostContext.GetServiceRunRequest().JobId.ToString() }
            },
            Timestamp = DateTimeOffset.UtcNow
        });
    }
}
