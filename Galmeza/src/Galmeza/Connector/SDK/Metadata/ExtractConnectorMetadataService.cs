/*
 * Hosted service that runs one metadata extraction and then shuts the host down. On start it asks
 * ExtractionReportCreator for a report, then passes that report to MetadataCreator to build
 * ConnectorMetadata. Unless the command line requests validation only, it writes the result as
 * indented camelCase JSON to the configured file path. Any failure sets the process exit code to 1
 * and logs an error. Whatever the outcome, StopApplication is called, so the host exits after this
 * single pass.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Galmeza.Connector.SDK.Metadata.Connections;
using Galmeza.Connector.SDK.Metadata.SchemaGeneration;

namespace Galmeza.Connector.SDK.Metadata;

public class ExtractConnectorMetadataService : IHostedService
{
    private readonly IHostApplicationLifetime _applicationLifetime;
    private readonly ILogger<ExtractConnectorMetadataService> _logger;
    private readonly MetadataCreator _metadataCreator;
    private readonly ExtractionReportCreator _extractionReportCreator;
    private readonly PELNERIX.Hosting.CommandLineOptions _commandLineOptions;

    /// <summary>
    /// Indented camelCase output with enums as strings; the custom factory gets its own indented
    /// camelCase options together with the DefinitionOption type.
    /// </summary>
    private readonly JsonSerializerOptions _jsonSerializerOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters =
        {
            new JsonStringEnumConverter(),
            new CustomSerializerOptionsFactory(
                new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase },
                new[] { typeof(DefinitionOption) })
        }
    };

    public ExtractConnectorMetadataService(IHostApplicationLifetime applicationLifetime,
        ILogger<ExtractConnectorMetadataService> logger, MetadataCreator metadataCreator,
        ExtractionReportCreator extractionReportCreator, PELNERIX.Hosting.CommandLineOptions commandLineOptions)
    {
        _applicationLifetime = applicationLifetime;
        _logger = logger;
        _metadataCreator = metadataCreator;
        _extractionReportCreator = extractionReportCreator;
        _commandLineOptions = commandLineOptions;
    }

    /// <summary>
    /// StartAsyncInternal does all its work synchronously before returning a completed task, so
    /// exceptions reach this catch rather than being hidden in a faulted task.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            return StartAsyncInternal();
        }
        catch (Exception exception)
        {
            _logger.LogError("An error occurred while extracting Connector metadata: {Message}", exception.Message);
            Environment.ExitCode = 1;
            return Task.CompletedTask;
        }
        finally
        {
            // Runs on success, on reported failure and on exception, so the host always stops
            // after one attempt.
            _applicationLifetime.StopApplication();
        }
    }

    private Task StartAsyncInternal()
    {
        _logger.LogInformation("Extracting Connector metadata.");
        
        // Each step reports failure through a false return; the code then sets exit code 1 and
        // returns early instead of throwing.
        if (!_extractionReportCreator.TryCreateExtractionReport(out var extractionReport))
        {
            Environment.ExitCode = 1;
            _logger.LogError("Failed to create extraction report.");
            return Task.CompletedTask;
        }
        
        if (!_metadataCreator.TryCreateMetadata(extractionReport, out var metadata))
        {
            Environment.ExitCode = 1;
            _logger.LogError("Found errors while extracting metadata.");
            return Task.CompletedTask;
        }
        
        // In validation-only mode the report and metadata are still built and checked, but nothing
        // is written to disk.
        if (!_commandLineOptions.ExtractionValidationOnly)
        {
            WriteMetadataToFile(metadata);
        }
        
        _logger.LogInformation("Connector metadata extraction has successfully completed.");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }

    private void WriteMetadataToFile(ConnectorMetadata metadata)
    {
        var output = new FileInfo(_commandLineOptions.ExtractionFilePath);
        
        // Any earlier file at the path is removed and logged before the new JSON is created.
        if (output.Exists)
        {
            _logger.LogInformation("Deleting existing metadata file at: {FilePath}", output.FullName);
            output.Delete();
        }
        
        using var stream = File.Create(output.FullName);
        JsonSerializer.Serialize(stream, metadata, _jsonSerializerOptions);
        _logger.LogInformation("Connector metadata written to: {FilePath}", output.FullName);
    }
}
