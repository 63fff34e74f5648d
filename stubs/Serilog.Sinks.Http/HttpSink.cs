// Stand-in for the Serilog.Sinks.Http package, which no registry here serves. It holds only the
// members the SDK calls: IBatchFormatter and WriteTo.Http(requestUri, queueLimitBytes:, batchFormatter:).
// Serilog's own batching (IBatchedLogEventSink) collects the events; each batch is rendered as JSON,
// wrapped by the batch formatter and sent by HTTP POST to the URL.
using System.Text;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Json;

namespace Serilog.Sinks.Http;

/// <summary>
/// Writes a batch of rendered log events as one request body.
/// </summary>
public interface IBatchFormatter
{
    void Format(IEnumerable<string> logEvents, TextWriter output);
}

public static class HttpLoggerConfigurationExtensions
{
    /// <summary>
    /// Sends log events in batches by HTTP POST to <paramref name="requestUri"/>. A null
    /// <paramref name="queueLimitBytes"/> leaves the queue unbounded.
    /// </summary>
    public static LoggerConfiguration Http(this LoggerSinkConfiguration sinkConfiguration, string requestUri,
        long? queueLimitBytes, IBatchFormatter batchFormatter)
    {
        var options = new BatchingOptions();
        if (queueLimitBytes.HasValue)
            options.QueueLimit = (int)Math.Max(1, queueLimitBytes.Value / 1024);
        return sinkConfiguration.Sink(new HttpSink(requestUri, batchFormatter), options);
    }
}

internal sealed class HttpSink(string requestUri, IBatchFormatter batchFormatter) : IBatchedLogEventSink, IDisposable
{
    private readonly HttpClient _httpClient = new();
    private readonly JsonFormatter _eventFormatter = new(renderMessage: true);

    public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
    {
        var events = batch.Select(logEvent =>
        {
            using var writer = new StringWriter();
            _eventFormatter.Format(logEvent, writer);
            return writer.ToString().Trim();
        }).ToList();

        using var body = new StringWriter();
        batchFormatter.Format(events, body);
        if (body.GetStringBuilder().Length == 0)
            return;

        using var content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(requestUri, content).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    public Task OnEmptyBatchAsync() => Task.CompletedTask;

    public void Dispose() => _httpClient.Dispose();
}
