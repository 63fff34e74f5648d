/*
 * Runs a connection test in two calls. InitializeContext builds the host connection context and
 * fills a private service collection with the connectivity client, that context, the connector's
 * API client and its test handler. TestAsync then builds a provider from that collection, runs the
 * handler and reports pass or fail to the connectivity client. Both calls catch failures and
 * report them as failed tests instead of throwing, except for missing ids, which throw before
 * anything is reported. TestAsync depends on InitializeContext having run first on the same
 * instance.
 */
using PELNERIX.Hosting;
using PELNERIX.Hosting.CacheWriter;
using PELNERIX.Hosting.ServiceRun;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.Abstraction.Telemetry;
using Galmeza.Connector.SDK.Client.ConnectivityApi;
using Galmeza.Connector.SDK.Client.ConnectivityApi.Models;
using Galmeza.Connector.SDK.Client.Testing;
using Galmeza.Connector.SDK.Hosting.Configuration;
using Galmeza.Connector.SDK.TokenStorage;

namespace Galmeza.Connector.SDK.Hosting;

public class ConnectionTestRunner : IConnectionTestRunner
{
    private readonly ILogger<ConnectionTestRunner> _logger;
    private readonly IConnectivityClient _connectivityClient;
    private readonly IServiceProvider _hostServiceProvider;
    private readonly IContextFactory _contextFactory;
    private readonly ITelemetryClient _telemetryClient;

    /// <summary>
    /// Set by InitializeContext; stays null until then.
    /// </summary>
    private IHostConnectionContext? HostConnectionContext;
    private IConnectorRegistration _connectorRegistration;

    /// <summary>
    /// Registrations accumulate across calls: InitializeContext adds to this collection and
    /// TestAsync builds from it. Calling InitializeContext twice registers everything twice, and
    /// single resolutions then return the later entries.
    /// </summary>
    private readonly ServiceCollection ServiceCollection = new ServiceCollection();

    public ConnectionTestRunner(ILogger<ConnectionTestRunner> logger, IContextFactory contextFactory, IServiceProvider hostServiceProvider, IConnectivityClient connectivityClient, IConnectorRegistration connectorRegistration, ITelemetryClient telemetryClient)
    {
        _logger = logger;
        _contextFactory = contextFactory;
        _hostServiceProvider = hostServiceProvider;
        _connectivityClient = connectivityClient;
        _connectorRegistration = connectorRegistration;
        _telemetryClient = telemetryClient;
    }

    public virtual async Task<bool> InitializeContext(Guid? connectionId, Guid? testId, ServiceRunMessage serviceRunMessage, CancellationToken cancellationToken)
    {
        // These checks sit outside the try, so a missing id throws to the caller without a failed
        // result being sent. The catch blocks below rely on both ids having values.
        if (!connectionId.HasValue)
        {
            _logger.LogError("ConnectionId is null; cannot initialize context or run connection test.");
            throw new ServiceRunnerException("ConnectionId is needed for test connection.");
        }

        if (!testId.HasValue)
        {
            _logger.LogError("TestId is null; cannot initialize context or run connection test.");
            throw new ServiceRunnerException("TestId is needed for test connection.");
        }

        try
        {
            var contextBuilder = _contextFactory.GenerateContextBuilder(_hostServiceProvider, serviceRunMessage);

            if (contextBuilder == null)
            {
                throw new ServiceRunnerException("Unable to generate context.");
            }

            // Reads the id from the message, not from the connectionId argument.
            HostConnectionContext = await contextBuilder.BuildHostConnectionContext(serviceRunMessage.ConnectionId!.Value);

            // This check and the ones below throw ServiceRunnerException inside the try. They
            // therefore end up in the general catch, which reports a failed test and returns
            // false.
            if (_connectorRegistration is not IConfigureConnectorApiClient configureApiClient)
            {
                throw new ServiceRunnerException("IConfigureConnectorApiClient not implemented.");
            }

            if (HostConnectionContext is null)
            {
                throw new ServiceRunnerException("Connection context is not resolved; no connections available to use.");
            }

            // The connectivity client comes from the host provider rather than the injected field.
            // These registrations are everything TestAsync's provider will see.
            ServiceCollection.AddSingleton(_hostServiceProvider.GetRequiredService<IConnectivityClient>());
            ServiceCollection.AddSingleton(HostConnectionContext);
            configureApiClient.ConfigureConnectorApiClient(ServiceCollection, HostConnectionContext);
            configureApiClient.RegisterConnectionTestHandler(ServiceCollection);
            // Runs last, so a failure in the connector's own configuration above leaves
            // TokenStorage uninitialized.
            TokenStorage.TokenStorage.Initialize(_hostServiceProvider.GetRequiredService<IConnectivityClient>(), HostConnectionContext);

            return true;
        }
        catch (System.Text.Json.JsonException jsonException)
        {
            // This catch must come before the general one so that JSON errors get a message
            // pointing at the connection configuration. If sending this failure report itself
            // throws, that exception reaches the caller.
            _logger.LogError(jsonException, "Failed to initialize context to test client connection. This is likely due to invalid connection configuration resulting in JSON deserialization issues.");
            await _connectivityClient.UpdateConnectionTest(
                connectionId!.Value,
                testId!.Value,
                new UpdateConnectionTestResult
                {
                    Result = TestResult.Fail,
                    Details = $"Failed to initialize context to test client connection: \n{jsonException.Message}\nThis is likely due to invalid connection configuration resulting in JSON deserialization issues."
                }, cancellationToken).ConfigureAwait(false);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize context to test client connection.");

            await _connectivityClient.UpdateConnectionTest(
                connectionId!.Value,
                testId!.Value,
                new UpdateConnectionTestResult
                {
                    Result = TestResult.Fail,
                    Details = $"Failed to initialize context to test client connection: {ex.Message}"
                }, cancellationToken).ConfigureAwait(false);

            return false;
        }
    }

    public async Task TestAsync(Guid connectionId, Guid testId, CancellationToken cancellationToken)
    {
        try
        {
            // The provider is built here, after InitializeContext, so it sees every registration
            // made there. A missing IConnectionTestHandler makes GetRequiredService throw, and
            // that lands in the catch below as a failed test.
            var serviceProvider = ServiceCollection.BuildServiceProvider();
            var connectionTestHandler = serviceProvider.GetRequiredService<IConnectionTestHandler>();
            var connectionTestResult = await connectionTestHandler.TestConnection();

            // Example: Success false, Message "Unauthorized" and StatusCode 401 give "The
            // connection test was not successful: Unauthorized. Status Code: 401".
            var details = connectionTestResult.Success
                ? "The connection test was successful"
                : $"The connection test was not successful: {connectionTestResult.Message}. Status Code: {connectionTestResult.StatusCode}";

            var result = new UpdateConnectionTestResult
            {
                Result = connectionTestResult.Success ? TestResult.Pass : TestResult.Fail,
                Details = details
            };

            _logger.LogInformation("Test connection details: {Details}", details);

            // If this call throws, the catch below reports a second time with that exception's
            // message.
            await _connectivityClient.UpdateConnectionTest(connectionId, testId, result, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            var result = new UpdateConnectionTestResult
            {
                Result = TestResult.Fail,
                Details = $"An unexpected error occurred during the connection test: {ex.Message}"
            };

            _logger.LogError(ex, "An unexpected error occurred during the connection test.");

            // An exception from this report is not caught and reaches the caller.
            await _connectivityClient.UpdateConnectionTest(connectionId, testId, result, cancellationToken).ConfigureAwait(false);
        }
    }
}
