/*
 * Base class for one connector service run, in three steps that must be called in order.
 * InitializeContext asks the context factory for a builder, builds the host context, then builds
 * the connection context from it, and passes both with the shared ServiceCollection to the
 * builder's ConfigureServiceRunContext. ValidateContext then checks the system, service, app and
 * run configurations against their JSON schemas. ValidateContext and
 * GetServiceContextConfiguration throw while HostContext is still null. A logger is obtained only
 * when a validation error must be logged, through a provider built from the same collection.
 * Derived classes supply RunAsync.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PELNERIX.Hosting.ServiceRun;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NJsonSchema;
using NJsonSchema.Validation;
using Newtonsoft.Json;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.Abstraction.Telemetry;

namespace PELNERIX.Hosting;

public abstract class GenericServiceRunner : IServiceRunner
{
    /// <summary>
    /// Outer provider the runner is resolved from; it goes to the context factory and is separate
    /// from the run's own ServiceCollection.
    /// </summary>
    protected readonly IServiceProvider HostServiceProvider;
    private readonly IContextFactory _contextFactory;
    private readonly ITelemetryClient _telemetryClient;
    private const string FailedHostContextCreationMetricName = "FailedHostContextCreation";

    /// <summary>
    /// Shared timer that each phase restarts to print its elapsed milliseconds to the console;
    /// derived classes can reuse it.
    /// </summary>
    protected readonly Stopwatch Stopwatch = new();

    /// <summary>
    /// Collection handed to the context builder; the logging provider is also built from it, so it
    /// sees whatever the builder registered.
    /// </summary>
    protected readonly ServiceCollection ServiceCollection = new();

    protected IHostContext HostContext;

    protected IHostConnectionContext HostConnectionContext;

    /// <summary>
    /// Built on the first validation message only, so a run with valid configuration never builds a
    /// provider here.
    /// </summary>
    private ServiceProvider ServiceProvider { get; set; }

    private ILogger<GenericServiceRunner> Logger { get; set; }

    protected GenericServiceRunner(IServiceProvider hostServiceProvider)
    {
        HostServiceProvider = hostServiceProvider;
        // Both services are resolved when the runner is constructed, so construction fails at once
        // if either is not registered.
        _contextFactory = hostServiceProvider.GetRequiredService<IContextFactory>();
        _telemetryClient = hostServiceProvider.GetRequiredService<ITelemetryClient>();
    }

    public virtual async Task InitializeContext(ServiceRunMessage serviceRunMessage)
    {
        try
        {
            Stopwatch.Restart();
            var contextBuilder = _contextFactory.GenerateContextBuilder(HostServiceProvider, serviceRunMessage);
            // The connection context needs the system config Id and the run request's JobId, so
            // the host context has to be built first.
            HostContext = await contextBuilder.BuildHostContext(ServiceCollection);
            HostConnectionContext =
                await contextBuilder.BuildHostConnectionContext(HostContext.GetSystemConfig().Id,
                    HostContext.GetServiceRunRequest().JobId);
            contextBuilder.ConfigureServiceRunContext(ServiceCollection, HostContext, HostConnectionContext);

            Console.WriteLine($"Time to initialize context: {Stopwatch.ElapsedMilliseconds}");
            Stopwatch.Stop();
        }
        catch (Exception exception)
        {
            // A failure is recorded as an exception plus a count of 1 on the failure metric, then
            // rethrown so the caller still sees it.
            _telemetryClient.TrackException(exception);
            _telemetryClient.TrackMetric(FailedHostContextCreationMetricName, 1);
            throw;
        }
    }

    public virtual async Task<bool> ValidateContext()
    {
        if (HostContext == null)
            throw new Exception("Context must be initialized first");

        Stopwatch.Restart();

        var appResult = true;
        var serviceRunResult = true;
        // System and service configurations are always validated; app settings and run
        // configuration are checked only when their schema or JSON is non-blank, otherwise their
        // results stay true.
        var systemResult = await ValidateConfiguration(HostContext.GetSystem().ConfigSchema,
            HostContext.GetSystemConfig().Configuration, "system");
        var serviceResult = await ValidateConfiguration(HostContext.GetService().ConfigSchema,
            HostContext.GetServiceConfig().Configuration, "service");
        if (!string.IsNullOrWhiteSpace(HostContext.GetSystem().SettingsSchema))
            appResult = await ValidateConfiguration(HostContext.GetSystem().SettingsSchema,
                HostContext.GetSystem().Settings, "app");
        if (!string.IsNullOrWhiteSpace(HostContext.GetServiceRunRequest().ConfigurationJson))
            serviceRunResult = ValidateServiceRunConfiguration(HostContext.GetServiceRunRequest().ConfigurationJson);

        Console.WriteLine($"Time to validate context: {Stopwatch.ElapsedMilliseconds}");
        Stopwatch.Stop();

        // The provider built only to log validation errors is not needed after validation.
        ServiceProvider?.Dispose();
        // Results are combined only after every check has run, so each failing configuration logs
        // its own errors; e.g. valid system and service with an app settings error gives false.
        return systemResult && serviceResult && appResult && serviceRunResult;
    }

    public virtual Task<ServiceContextConfiguration> GetServiceContextConfiguration()
    {
        if (HostContext == null)
            throw new Exception("Context must be initialized first");

        // Returns defaults, so OptOutServiceFinishMessageOnSuccess is false unless a derived class
        // overrides this.
        return Task.FromResult(new ServiceContextConfiguration());
    }

    public abstract Task RunAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Returns true when the JSON parses. On a parse failure it logs through the lazily built
    /// provider, disposes that provider and rethrows the parse exception instead of returning
    /// false.
    /// </summary>
    private bool ValidateServiceRunConfiguration(string configurationJson)
    {
        if (string.IsNullOrWhiteSpace(configurationJson))
            return false;

        if (configurationJson.TryJsonParse(out var document, out var exception))
        {
            // Only whether parsing succeeded matters, so the parsed document is released at once.
            document.Dispose();
            return true;
        }

        ServiceProvider ??= ServiceCollection.BuildServiceProvider();
        Logger ??= ServiceProvider.GetRequiredService<ILogger<GenericServiceRunner>>();
        Logger.LogError(exception, "Service Run Configuration is not parsable as JSON");
        ServiceProvider.Dispose();
        throw exception;
    }

    /// <summary>
    /// Loads the schema from schemaJson and validates configJson against it, logging each error
    /// under the target label and returning false. A JsonReaderException from parsing either string
    /// is logged and reported as false rather than thrown.
    /// </summary>
    private async Task<bool> ValidateConfiguration(string schemaJson, string configJson, string target)
    {
        try
        {
            var schema = await JsonSchema.FromJsonAsync(schemaJson);
            if (configJson == null)
            {
                // A null configuration passes only when the schema declares zero properties; e.g.
                // a schema with "properties": {} and no stored value returns true.
                if (schema?.Properties is { Count: 0 })
                    return true;

                ServiceProvider ??= ServiceCollection.BuildServiceProvider();
                Logger ??= ServiceProvider.GetRequiredService<ILogger<GenericServiceRunner>>();
                Logger.LogError("{Target} configuration has no value persisted", target);
                return false;
            }

            var errors = schema.Validate(configJson);
            if (errors.Any() == false)
                return true;

            ServiceProvider ??= ServiceCollection.BuildServiceProvider();
            Logger ??= ServiceProvider.GetRequiredService<ILogger<GenericServiceRunner>>();
            // Every error is logged, not only the first, with its JSON path and error kind.
            foreach (var error in errors)
                Logger.LogError("{Target} configuration validation error at path '{Path}' with reason '{Kind}'", target,
                    error.Path, error.Kind);
            return false;
        }
        catch (JsonReaderException e)
        {
            ServiceProvider ??= ServiceCollection.BuildServiceProvider();
            Logger ??= ServiceProvider.GetRequiredService<ILogger<GenericServiceRunner>>();
            Logger.LogError(e, "Invalid JSON encountered while validating {Target} configuration", target);
            return false;
        }
    }
}
