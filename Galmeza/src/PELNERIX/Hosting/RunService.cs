/*
 * Hosted service that performs one connector job per process start and then stops the application.
 * StartAsync gets a run message, either created through the portal API for a command-line
 * configuration Id or dequeued from the job API, and hands connection tests to the test runner.
 * Other messages have their Ids checked, drive the service runner through initialize, validate,
 * configure and run, and report Finished or Failed to the job API unless running locally.
 * Cancellation reports the job as Cancelled through CancelServiceRun. Each return inside
 * StartAsync passes through the finally block that flushes telemetry and logs and stops the
 * application.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using PELNERIX.Hosting.Client.JobApi;
using PELNERIX.Hosting.Client.PortalApi;
using PELNERIX.Hosting.ServiceRun;
using PELNERIX.Hosting.Telemetry;
using Microsoft.ApplicationInsights;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Galmeza.Connector.SDK;
using Galmeza.Connector.SDK.Client.FileApi;
using Galmeza.Connector.SDK.Client.Testing;
using Galmeza.Connector.SDK.FileConnectivity;

namespace PELNERIX.Hosting;

public class RunService : IHostedService
{
    private readonly IHostApplicationLifetime _applicationLifetime;
    private readonly ILogger<RunService> _logger;
    private readonly CommandLineOptions _commandLineOptions;
    private readonly IPortalApiClient _portalApiClient;
    private readonly IJobApiClient _jobApiClient;
    private readonly IServiceRunner _serviceRunner;
    private readonly IConnectionTestRunner _connectionTestRunner;
    private readonly TelemetryContext _telemetryContext;
    private readonly Stopwatch _stopwatch = new();
    /// <summary>
    /// Set in StartAsync's finally block so a cancellation callback that fires after the run has
    /// ended does not mark the job as cancelled.
    /// </summary>
    private bool _hasServiceRunFinished;
    private readonly TelemetryClient _telemetryClient;
    private readonly IFilePointerRetrieverClient _filePointerRetrieverClient;
    private readonly IFileApiClient _fileApiClient;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IOptions<FileApiOptions> _fileApiOptions;

    public RunService(
        IHostApplicationLifetime applicationLifetime,
        ILogger<RunService> logger,
        CommandLineOptions commandLineOptions,
        IPortalApiClient portalApiClient,
        IServiceRunner serviceRunner,
        IConnectionTestRunner connectionTestRunner,
        TelemetryContext telemetryContext,
        TelemetryClient telemetryClient,
        IJobApiClient jobApiClient,
        IFilePointerRetrieverClient filePointerRetrieverClient,
        IFileApiClient fileApiClient,
        ILoggerFactory loggerFactory,
        IOptions<FileApiOptions> fileApiOptions)
    {
        _applicationLifetime = applicationLifetime;
        _logger = logger;
        _commandLineOptions = commandLineOptions;
        _portalApiClient = portalApiClient;
        _serviceRunner = serviceRunner;
        _connectionTestRunner = connectionTestRunner;
        _telemetryContext = telemetryContext;
        _telemetryClient = telemetryClient;
        _jobApiClient = jobApiClient;
        _filePointerRetrieverClient = filePointerRetrieverClient;
        _fileApiClient = fileApiClient;
        _loggerFactory = loggerFactory;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Start-up time is measured from the process start time to now, in seconds.
        _logger.LogInformation("Connector ({SdkVersion}) runtime started in {StartedInSeconds} seconds",
            Assembly.GetExecutingAssembly().GetName().Version,
            (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds);

        _stopwatch.Restart();

        try
        {
            ServiceRunMessage runMessage;

            // A configuration Id on the command line takes precedence over the queue; the portal
            // API then creates the message for that configuration.
            if (_commandLineOptions.ServiceConfigurationId.HasValue)
            {
                var message = await _portalApiClient
                    .CreateServiceRunMessage(_commandLineOptions.ServiceConfigurationId.Value, cancellationToken)
                    .ConfigureAwait(false);

                // A failed or empty response stops the application; the finally block still
                // flushes telemetry and logs.
                if (!message.Successful || message.Data == null)
                {
                    _logger.LogError("Creating service run message on Portal API was unsuccessful ({StatusCode})",
                        message.StatusCode);
                    _applicationLifetime.StopApplication();
                    return;
                }
                runMessage = message.Data;
            }
            else
            {
                runMessage = await ResolveServiceRunMessage(cancellationToken);
            }

            // Null here can only come from ResolveServiceRunMessage, which has already logged why.
            if (runMessage == null)
            {
                _logger.LogInformation("No ServiceRunMessage found. Exiting...");
                _applicationLifetime.StopApplication();
                return;
            }

            // Connection tests skip the Id checks and job status reporting below;
            // PerformTestConnection only uses the connection and test Ids.
            if (runMessage.MessageType == MessageType.ConnectionTestRunner)
            {
                await PerformTestConnection(runMessage, cancellationToken);
                return;
            }

            // Each Id is required before the run starts: JobId for the job status calls, and all
            // four for SetServiceRunProperties below, which reads .Value on each.
            if (!runMessage.JobId.HasValue)
            {
                _logger.LogInformation("Unable to resolve JobId.");
                _applicationLifetime.StopApplication();
                return;
            }

            if (!runMessage.SystemId.HasValue)
            {
                _logger.LogInformation("Unable to resolve SystemId.");
                _applicationLifetime.StopApplication();
                return;
            }

            if (!runMessage.SubscriberId.HasValue)
            {
                _logger.LogInformation("Unable to resolve SubscriberId.");
                _applicationLifetime.StopApplication();
                return;
            }

            if (!runMessage.ServiceId.HasValue)
            {
                _logger.LogInformation("Unable to resolve ServiceId.");
                _applicationLifetime.StopApplication();
                return;
            }

            _logger.LogInformation("Running job {JobId} for Workspace Id {SubscriberId}", runMessage.JobId,
                runMessage.SubscriberId);

            _telemetryContext.SetServiceRunProperties(runMessage);

            // In local mode the job API is not told about status, neither here at start nor at
            // finish.
            if (!_commandLineOptions.IsLocal)
            {
                await _jobApiClient.SetJobStatus(runMessage.JobId.Value,
                        new SetJobStatusRequest
                        {
                            JobStatus = JobStatus.Started,
                            ScheduleId = runMessage.ScheduleId,
                            ScheduleJobId = runMessage.ScheduleJobId,
                            CoordinatorServiceJobId = runMessage.CoordinatorServiceJobId
                        }, cancellationToken)
                    .ConfigureAwait(false);
            }

            // The Ids are captured once so the finish report and the cancellation callback share
            // one object; either may set ExceptionText on it.
            var serviceRunFinish = new ServiceRunFinish
            {
                JobId = runMessage.JobId.Value,
                ScheduleId = runMessage.ScheduleId,
                ScheduleJobId = runMessage.ScheduleJobId,
                CoordinatorServiceJobId = runMessage.CoordinatorServiceJobId
            };

            var contextConfiguration = new ServiceContextConfiguration();
            try
            {
                // Elapsed time covers message retrieval and the Started status call, since the
                // stopwatch was restarted before them.
                Console.WriteLine($"Time to Retrieve Service Run Message and Signal Started: {_stopwatch.ElapsedMilliseconds}");
                _stopwatch.Stop();

                // Registered before the runner starts, so a shutdown during initialization,
                // validation or the run still reaches CancelServiceRun.
                cancellationToken.Register(() => { CancelServiceRun(serviceRunFinish); });

                await _serviceRunner.InitializeContext(runMessage).ConfigureAwait(false);

                var contextIsValid = await _serviceRunner.ValidateContext();
                // An invalid context skips the run and marks the job failed with a fixed message.
                if (contextIsValid)
                {
                    // Read only for a valid context, so an invalid or failed run keeps the
                    // default, which sends the finish status.
                    contextConfiguration = await _serviceRunner.GetServiceContextConfiguration();

                    // The file pointer handler is set up with this run's subscriber Id just before
                    // the service runs.
                    FilePointerHandler.Initialize(_filePointerRetrieverClient, _fileApiClient,
                        _loggerFactory.CreateLogger<FilePointerHandler>(), runMessage.SubscriberId.GetValueOrDefault());
                    await _serviceRunner.RunAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    serviceRunFinish.ExceptionText = "Service run context is not valid. Marking service as failed";
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception while running service");
                // Any exception, including one from context initialization or validation, marks
                // the job failed with its message instead of escaping StartAsync.
                serviceRunFinish.ExceptionText = ex.Message;
            }

            // A service that opted out and finished without error sends no finish status; e.g.
            // opt-out true with blank ExceptionText returns here, while any error text still
            // reports Failed.
            if (contextConfiguration.OptOutServiceFinishMessageOnSuccess &&
                string.IsNullOrWhiteSpace(serviceRunFinish.ExceptionText))
                return;

            if (!_commandLineOptions.IsLocal)
            {
                // Status is Finished when ExceptionText is blank and Failed otherwise, with the
                // text sent as the error message.
                await _jobApiClient.SetJobStatus(runMessage.JobId.Value,
                        new SetJobStatusRequest
                        {
                            ErrorMessage = serviceRunFinish.ExceptionText,
                            JobStatus = string.IsNullOrWhiteSpace(serviceRunFinish.ExceptionText)
                                ? JobStatus.Finished
                                : JobStatus.Failed,
                            ScheduleId = serviceRunFinish.ScheduleId,
                            ScheduleJobId = serviceRunFinish.ScheduleJobId,
                            CoordinatorServiceJobId = serviceRunFinish.CoordinatorServiceJobId
                        }, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            // CancellationToken.None lets the flush complete even when the start token was
            // cancelled; the flag is set before logs close so a later cancellation is ignored.
            await _telemetryClient.FlushAsync(CancellationToken.None);
            _hasServiceRunFinished = true;
            Log.CloseAndFlush();
            _applicationLifetime.StopApplication();
        }
    }

    /// <summary>
    /// Only logs; flushing and cleanup happen in StartAsync's finally block.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Service runner shutting down...");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs synchronously inside the token callback, blocking until the job API call for the
    /// Cancelled status completes, then requests application stop. It also sets ExceptionText on
    /// the shared finish object, so StartAsync code still running afterwards sees the error text.
    /// </summary>
    private void CancelServiceRun(ServiceRunFinish serviceRunFinish)
    {
        if (_hasServiceRunFinished)
            return;

        serviceRunFinish.ExceptionText = "Connector host is shutting down. Marking job as failed";
        _jobApiClient.SetJobStatus(serviceRunFinish.JobId,
                new SetJobStatusRequest
                {
                    JobStatus = JobStatus.Cancelled,
                    ErrorMessage = serviceRunFinish.ExceptionText,
                    ScheduleId = serviceRunFinish.ScheduleId,
                    ScheduleJobId = serviceRunFinish.ScheduleJobId,
                    CoordinatorServiceJobId = serviceRunFinish.CoordinatorServiceJobId
                })
            .GetAwaiter()
            .GetResult();
        _applicationLifetime.StopApplication();
    }

    /// <summary>
    /// Reads the queue name from the PELNERIX__QueueName variable. Null means no message, and the
    /// application has already been told to stop.
    /// </summary>
    private async Task<ServiceRunMessage> ResolveServiceRunMessage(CancellationToken cancellationToken)
    {
        var queueName = Environment.GetEnvironmentVariable("PELNERIX__QueueName");

        if (string.IsNullOrWhiteSpace(queueName))
        {
            _logger.LogError("Queue name is not set. Exiting...");
            _applicationLifetime.StopApplication();
            return null;
        }

        // A null, unsuccessful or data-less response is logged with the status code, which is null
        // when no response came back.
        var message = await _jobApiClient.DequeueJobRunRequest(queueName, cancellationToken).ConfigureAwait(false);
        if (message != null && message.Successful && message.Data != null)
        {
            return message.Data;
        }

        _logger.LogError("Getting service run message from Job API was unsuccessful ({StatusCode})",
            message?.StatusCode);
        _applicationLifetime.StopApplication();
        return null;
    }

    /// <summary>
    /// Initializes the test runner with the connection and test Ids, which are nullable here;
    /// TestAsync runs only when initialization reports a valid context, and then reads both Ids
    /// with .Value.
    /// </summary>
    private async Task PerformTestConnection(ServiceRunMessage runMessage, CancellationToken cancellationToken)
    {
        var contextIsValid = await _connectionTestRunner.InitializeContext(
                runMessage.ConnectionId,
                runMessage.TestId,
                runMessage,
                cancellationToken)
            .ConfigureAwait(false);

        if (contextIsValid)
        {
            await _connectionTestRunner.TestAsync(
                    runMessage.ConnectionId!.Value,
                    runMessage.TestId!.Value,
                    cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
