using System.Diagnostics;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;

namespace PELNERIX.Hosting.Client;

/// <summary>
/// Tracks each outgoing request as a dependency call: target, duration and status code.
/// </summary>
public class HttpTelemetryHandler : DelegatingHandler
{
    private readonly TelemetryClient _telemetryClient;

    public HttpTelemetryHandler(TelemetryClient telemetryClient)
    {
        _telemetryClient = telemetryClient;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var startTime = DateTimeOffset.UtcNow;
        var stopwatch = Stopwatch.StartNew();
        HttpResponseMessage? response = null;
        try
        {
            response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            return response;
        }
        finally
        {
            _telemetryClient.TrackDependency(new DependencyTelemetry(
                "Http",
                request.RequestUri?.Host,
                $"{request.Method} {request.RequestUri?.AbsolutePath}",
                request.RequestUri?.ToString())
            {
                Timestamp = startTime,
                Duration = stopwatch.Elapsed,
                ResultCode = response == null ? "Exception" : ((int)response.StatusCode).ToString(),
                Success = response?.IsSuccessStatusCode == true
            });
        }
    }
}
