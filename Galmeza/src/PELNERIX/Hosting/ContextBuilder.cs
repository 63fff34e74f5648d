/*
 * Sets up the dependency container and context objects for one service run from the host's own
 * service provider. ConfigureServiceRunContext copies shared singletons from the host provider
 * into the run's service collection. In local development it reuses the host's client instances;
 * otherwise it registers new typed HTTP clients with identity and retry handlers. BuildHostContext
 * and the BuildHostConnectionContext overloads fetch run data from the Portal API and the
 * connectivity client, and each throws on any failed or empty response. ConfigureServiceRunContext
 * takes both finished contexts as arguments, so the build methods have to run first.
 */
using PELNERIX.Hosting.Client;
using PELNERIX.Hosting.Client.AppNetwork;
using PELNERIX.Hosting.Client.AppNetworkExplorer;
using PELNERIX.Hosting.Client.PortalApi;
using PELNERIX.Hosting.Client.TokenStorage;
using PELNERIX.Hosting.ServiceRun;
using PELNERIX.Hosting.Telemetry;
using Microsoft.ApplicationInsights;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Extensions.Http;
using Serilog;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Client.ConnectivityApi;
using Galmeza.Connector.SDK.Hosting;
using Galmeza.Connector.SDK.Hosting.Configuration;
using Galmeza.Connector.SDK.TokenStorage;
using SystemConfig = PELNERIX.Hosting.SystemConfig; 
using System = PELNERIX.Hosting.System; 

namespace PELNERIX.Hosting;

public class ContextBuilder : IContextBuilder
{
    private readonly IServiceProvider _hostServiceProvider;
    private readonly ServiceRunMessage _serviceRunMessage;
    private readonly bool _isLocalDevelopment;

    public ContextBuilder(IServiceProvider hostServiceProvider, ServiceRunMessage serviceRunMessage, bool isLocalDevelopment)
    {
        _isLocalDevelopment = isLocalDevelopment;
        _hostServiceProvider = hostServiceProvider;
        _serviceRunMessage = serviceRunMessage;
    }

    public void ConfigureServiceRunContext(IServiceCollection serviceCollection, IHostContext hostContext, IHostConnectionContext hostConnectionContext)
    {
        // ConnectorDefinition is optional in the host. When the host has none, it is simply
        // missing from the run container rather than causing an error.
        var connectorDefinition = _hostServiceProvider.GetService<ConnectorDefinition>();
        if (connectorDefinition != null)
        {
            serviceCollection.AddSingleton(connectorDefinition);
        }

        // Registering resolved instances makes the run container hand out the same objects as the
        // host. Every GetRequiredService here throws if the host never registered that service.
        serviceCollection.AddSingleton(_hostServiceProvider.GetRequiredService<IHostApplicationLifetime>());
        
        serviceCollection.AddSingleton(_hostServiceProvider.GetRequiredService<IPortalApiClient>());
        
        serviceCollection.AddSingleton(_hostServiceProvider.GetRequiredService<IOptions<IdentityOptions>>());
        
        serviceCollection.AddSingleton(_hostServiceProvider.GetRequiredService<IOptions<AppNetworkExplorerOptions>>());
        serviceCollection.AddSingleton(_hostServiceProvider.GetRequiredService<IOptions<AppNetworkOptions>>());
        serviceCollection.AddSingleton(_hostServiceProvider.GetRequiredService<IOptions<TokenStorageOptions>>());
        serviceCollection.AddSingleton(_hostServiceProvider.GetRequiredService<IOptions<ConnectivityOptions>>());

        serviceCollection.AddSingleton(_hostServiceProvider.GetRequiredService<IActionObjectTracker>());
        serviceCollection.AddSingleton(_hostServiceProvider.GetRequiredService<CommandLineOptions>());

        serviceCollection.AddSingleton(_hostServiceProvider.GetRequiredService<TelemetryContext>());
        serviceCollection.AddSingleton(_hostServiceProvider.GetRequiredService<TelemetryClient>());
        
        // The local branch shares the host's already-built clients and uses plain logging. The
        // other branch uses formatted logging and builds fresh clients through IHttpClientFactory.
        if (_isLocalDevelopment)
        {
            serviceCollection.ConfigureServiceRunLogging(hostContext, _hostServiceProvider.GetRequiredService<IOptions<LoggingOptions>>());
            
            serviceCollection.AddSingleton(_hostServiceProvider.GetRequiredService<IAppNetworkClient>());
            serviceCollection.AddSingleton(_hostServiceProvider.GetRequiredService<IConnectivityClient>());
            serviceCollection.AddSingleton(_hostServiceProvider.GetRequiredService<IAppNetworkExplorerClient>());
            serviceCollection.AddSingleton(_hostServiceProvider.GetRequiredService<IAppNetworkFileClient>());
        }
        else
        {
            serviceCollection.ConfigureServiceRunFormattedLogging(hostContext, _hostServiceProvider.GetRequiredService<IOptions<LoggingOptions>>());
            
            // This client gets only the retry handler and no identity JWT handler, unlike the
            // connectivity and explorer clients below.
            serviceCollection.AddHttpClient<IAppNetworkClient, AppNetworkClient>()
                .AddHttpMessageHandler<RetryPolicyHandler>();

            // Handlers wrap in the order they are added. IdentityJwtHandler is the outer one and
            // RetryPolicyHandler sits inside it, so retries happen within a single pass through
            // the JWT handler.
            serviceCollection.AddHttpClient<IConnectivityClient, ConnectivityClient>()
                .AddHttpMessageHandler<IdentityJwtHandler>()
                .AddHttpMessageHandler<RetryPolicyHandler>();
        
            serviceCollection.AddHttpClient<IAppNetworkExplorerClient, AppNetworkExplorerClient>()
                .AddHttpMessageHandler<IdentityJwtHandler>()
                .AddHttpMessageHandler<RetryPolicyHandler>();
            
            // The file client uses Polly policies instead of the custom handlers. The policy from
            // CreateRetryPolicy is added first, so it wraps the policy from CreateTimeoutPolicy,
            // which then applies to each attempt separately.
            serviceCollection.AddHttpClient<IAppNetworkFileClient, AppNetworkFileClient>()
                .AddPolicyHandler(HttpPolicyFactory.CreateRetryPolicy(2))
                .AddPolicyHandler(HttpPolicyFactory.CreateTimeoutPolicy(600));
        }
        
        // The token storage client is registered in both modes, with the same handler chain as the
        // connectivity client.
        serviceCollection.AddHttpClient<ITokenStorageClient, TokenStorageClient>()
            .AddHttpMessageHandler<IdentityJwtHandler>()
            .AddHttpMessageHandler<RetryPolicyHandler>();
        
        // AddHttpMessageHandler resolves these handler types from the container when a client is
        // created. They must be registered here or client creation fails. Registering them after
        // the AddHttpClient calls is fine, because resolution waits until the provider is built.
        serviceCollection.AddTransient<RetryPolicyHandler>();
        serviceCollection.AddTransient<IdentityJwtHandler>();
        serviceCollection.AddTransient<HttpTelemetryHandler>();

        // The contexts passed in become singletons, so services inside the run can take them as
        // dependencies.
        serviceCollection.AddSingleton(hostContext);
        serviceCollection.AddSingleton(hostConnectionContext);

        // TokenStorage.Initialize is static and receives the host's IConnectivityClient, not the
        // typed client just registered for the run container.
        TokenStorage.Initialize(_hostServiceProvider.GetRequiredService<IConnectivityClient>(), hostConnectionContext);
        
        serviceCollection.AddSingleton<ICacheWriterConfigManager, CacheWriterConfigManager>();
    }

    public async Task<IHostContext> BuildHostContext(IServiceCollection serviceCollection)
    {
        // The calls run one after another because later ones need earlier results. The service
        // configuration id comes from the run request, and the system configuration lookup uses
        // the subscriber's Id.
        var portalApiClient = _hostServiceProvider.GetRequiredService<IPortalApiClient>();

        // The null-forgiving operator does not guard anything. If SubscriberId, JobId, SystemId or
        // ServiceId is null, reading .Value throws InvalidOperationException before any request is
        // sent.
        var subscriberResponse = await portalApiClient.GetSubscriber(_serviceRunMessage.SubscriberId!.Value).ConfigureAwait(false);
        if (!subscriberResponse.Successful || subscriberResponse.Data == null)
        {
            throw new Exception($"Failed to get subscriber from Portal API ({subscriberResponse.StatusCode})");
        }

        var serviceRunRequestResponse = await portalApiClient.GetServiceRunRequest(_serviceRunMessage.JobId!.Value!).ConfigureAwait(false);
        if (!serviceRunRequestResponse.Successful || serviceRunRequestResponse.Data == null)
        {
            throw new Exception($"Failed to get service run request from Portal API ({serviceRunRequestResponse.StatusCode})");
        }

        // The configuration id comes from the fetched run request, not from the queue message.
        var serviceConfigResponse = await portalApiClient.GetServiceConfig(serviceRunRequestResponse.Data.ServiceConfigurationId).ConfigureAwait(false);
        if (!serviceConfigResponse.Successful || serviceConfigResponse.Data == null)
        {
            throw new Exception($"Failed to get service configuration from Portal API ({serviceConfigResponse.StatusCode})");
        }

        // Uses the Id returned by the Portal API for the subscriber rather than the message's
        // SubscriberId.
        var systemConfigResponse = await portalApiClient.GetSystemConfiguration(subscriberResponse.Data.Id, _serviceRunMessage.SystemId!.Value).ConfigureAwait(false);
        if (!systemConfigResponse.Successful || systemConfigResponse.Data == null)
        {
            throw new Exception($"Failed to get system configuration from Portal API ({systemConfigResponse.StatusCode})");
        }

        var systemResponse = await portalApiClient.GetSystem(_serviceRunMessage.SystemId.Value).ConfigureAwait(false);
        if (!systemResponse.Successful || systemResponse.Data == null)
        {
            throw new Exception($"Failed to get system from Portal API ({systemResponse.StatusCode})");
        }

        var serviceResponse = await portalApiClient.GetService(_serviceRunMessage.ServiceId!.Value).ConfigureAwait(false);
        if (!serviceResponse.Successful || serviceResponse.Data == null)
        {
            throw new Exception($"Failed to get service from Portal API ({serviceResponse.StatusCode})");
        }

        // The run's service collection is passed into HostContext along with the six fetched
        // records.
        return new HostContext(subscriberResponse.Data, serviceConfigResponse.Data, systemConfigResponse.Data, systemResponse.Data, serviceResponse.Data, serviceRunRequestResponse.Data, serviceCollection);
    }
    /// <summary>
    /// Resolves the connection for a connector registration within a specific job.
    /// </summary>
    public async Task<IHostConnectionContext> BuildHostConnectionContext(int connectorRegistrationId, Guid jobId)
    {
        var connectivityClient = _hostServiceProvider.GetRequiredService<IConnectivityClient>();

        var connectionResponse = await connectivityClient.GetConnectorRegistrationConnection(connectorRegistrationId,jobId).ConfigureAwait(false);
        if (!connectionResponse.Successful || connectionResponse.Data == null)
        {
            string message;

            // When a readable response body exists, the error message is that body decoded as
            // UTF-8, followed by the status code. Otherwise a fixed text is used, so the server's
            // own error detail is kept when it is available.
            if (connectionResponse.RawContent != null && connectionResponse.RawContent.CanRead)
            {
                var reader = new StreamReader(connectionResponse.RawContent, global::System.Text.Encoding.UTF8);
                var rawContent = await reader.ReadToEndAsync();

                message = $"{rawContent}. Status Code: {connectionResponse.StatusCode}";
            }
            else
            {
                message = $"Connection context is not resolved. Status Code: {connectionResponse.StatusCode}";
            }

            throw new InvalidOperationException(message);
        }

        return new HostConnectionContext(connectionResponse.Data);
    }
    
    /// <summary>
    /// Same flow as the overload above, but the connection is looked up directly by its id, with
    /// the same error message building.
    /// </summary>
    public async Task<IHostConnectionContext> BuildHostConnectionContext(Guid connectionId)
    {
        var connectivityClient = _hostServiceProvider.GetRequiredService<IConnectivityClient>();

        var connectionResponse = await connectivityClient.GetConnection(connectionId).ConfigureAwait(false);
        if (!connectionResponse.Successful || connectionResponse.Data == null)
        {
            string message;

            if (connectionResponse.RawContent != null && connectionResponse.RawContent.CanRead)
            {
                var reader = new StreamReader(connectionResponse.RawContent, global::System.Text.Encoding.UTF8);
                var rawContent = await reader.ReadToEndAsync();

                message = $"{rawContent}. Status Code: {connectionResponse.StatusCode}";
            }
            else
            {
                message = $"Connection context is not resolved. Status Code: {connectionResponse.StatusCode}";
            }

            throw new InvalidOperationException(message);
        }

        return new HostConnectionContext(connectionResponse.Data);
    }
}
