/*
 * Answers hosting portal API calls in process for a local test run, so code written against
 * IPortalApiClient works without reaching a remote portal. The service, service-configuration,
 * system and system-configuration reads build successful responses with status 200 from the
 * injected ITestDataSource, asking it again on every call. UpdateServiceConfiguration is the one
 * write path, handing new values to that same source. Run messages and run requests get generated
 * or fixed values, and the remaining members throw NotSupportedException. The only state is the
 * data source field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PELNERIX.Hosting.Client;
using PELNERIX.Hosting.Client.PortalApi;
using PELNERIX.Hosting.Client.PortalApi.Models;
using PELNERIX.Hosting.ServiceRun;
using PELNERIX.Hosting;

namespace Galmeza.Connector.SDK.Test.Local.Client;

/// <summary>
/// Implements IPortalApiClient, so any code typed against that interface can take this instance in
/// place of a network client.
/// </summary>
public class LocalRunPortalApi : IPortalApiClient
{
    /// <summary>
    /// Nothing is cached here: each data-backed method reads the source when it is called.
    /// </summary>
    private readonly ITestDataSource _testDataSource;
    
    /// <summary>
    /// The source is not checked for null, so a null argument only fails later, when a data-backed
    /// method dereferences it.
    /// </summary>
    public LocalRunPortalApi(ITestDataSource testDataSource)
    {
        _testDataSource = testDataSource;
    }
    
    public Task<WrappedHttpResponse<OAuthSystemCredentialResponse>> CreateOAuthSystemCredential(CreateOAuthSystemCredentialRequest request, CancellationToken cancellationToken = new CancellationToken())
    {
        // These methods are not async, so the NotSupportedException is thrown at the call itself
        // rather than stored in a returned task.
        throw new NotSupportedException();
    }

    public Task<WrappedHttpResponse<ServiceConfig>> CreateServiceConfiguration(CreateServiceConfigurationRequest serviceConfigurationRequest, CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// The serviceConfigurationId argument is ignored. Each call gets a new Guid.NewGuid JobId, so
    /// successive calls return different job ids.
    /// </summary>
    public Task<WrappedHttpResponse<ServiceRunMessage>> CreateServiceRunMessage(int serviceConfigurationId, CancellationToken cancellationToken = new CancellationToken())
    {
        return Task.FromResult(new WrappedHttpResponse<ServiceRunMessage>
        {
            Data = new ServiceRunMessage
            {
                JobId = Guid.NewGuid()
            },
            StatusCode = 200,
            Successful = true
        });
    }

    public Task<WrappedHttpResponse<Service[]>> GetAppServices(int systemId, CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotSupportedException();
    }

    public Task<WrappedHttpResponse<OAuthSystemCredentialResponse>> GetOAuthSystemCredential(int subscriberId, string appName,
        CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// The serviceId argument is ignored, so every id yields the same name and configuration schema
    /// from the data source.
    /// </summary>
    public Task<WrappedHttpResponse<Service>> GetService(int serviceId, CancellationToken cancellationToken = new CancellationToken())
    {
        return Task.FromResult(new WrappedHttpResponse<Service>
        {
            Data = new Service
            {
                ConfigSchema = _testDataSource.GetServiceConfigurationSchema(),
                ServiceName = _testDataSource.GetServiceName()
            },
            StatusCode = 200,
            Successful = true
        });
    }

    /// <summary>
    /// The id is ignored. The values come from the same source that UpdateServiceConfiguration
    /// writes to, which pairs this read with that update.
    /// </summary>
    public Task<WrappedHttpResponse<ServiceConfig>> GetServiceConfig(int serviceConfigId,
        CancellationToken cancellationToken = new CancellationToken())
    {
        return Task.FromResult(new WrappedHttpResponse<ServiceConfig>
        {
            Data = new ServiceConfig
            {
                Configuration = _testDataSource.GetServiceConfigurationValuesJson()
            },
            StatusCode = 200,
            Successful = true
        });
    }

    public Task<WrappedHttpResponse<ServiceConfigDetailedResponse[]>> GetServiceConfigs(int subscriberId,
        CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// The jobId argument is ignored, and ConfigurationJson is always the literal "{}" (an empty
    /// JSON object), not a value from the data source.
    /// </summary>
    public Task<WrappedHttpResponse<ServiceRunRequest>> GetServiceRunRequest(Guid jobId,
        CancellationToken cancellationToken = new CancellationToken())
    {
        return Task.FromResult(new WrappedHttpResponse<ServiceRunRequest>
        {
            Data = new ServiceRunRequest
            {
                ConfigurationJson = "{}"
            },
            StatusCode = 200,
            Successful = true
        });
    }

    public Task<WrappedHttpResponse<ScheduleInfoResponse>> GetServiceSequenceScheduleJobLog(int serviceScheduleJobLogId,
        CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// The subscriberId argument is ignored. Every call returns the same fixed Id and partition
    /// key, whatever id was asked for.
    /// </summary>
    public Task<WrappedHttpResponse<Subscriber>> GetSubscriber(int subscriberId,
        CancellationToken cancellationToken = new CancellationToken())
    {
        return Task.FromResult(new WrappedHttpResponse<Subscriber>
        {
            Data = new Subscriber
            {
                Id = 123,
                CosmosDbPartitionKey = Guid.Empty
            },
            StatusCode = 200,
            Successful = true
        });
    }

    public Task<WrappedHttpResponse<Subscriber>> GetSubscriber(Guid subscriberKey,
        CancellationToken cancellationToken = new CancellationToken())
    {
        // Only the int overload of GetSubscriber is answered. Lookups by Guid key are not
        // supported.
        throw new NotSupportedException();
    }

    public Task<WrappedHttpResponse<PELNERIX.Hosting.System>> GetSystem(Guid systemKey, CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Id echoes the systemId argument, so callers that match on Id see their own value.
    /// ConfigSchema comes from the connector registration schema in the data source.
    /// </summary>
    public Task<WrappedHttpResponse<PELNERIX.Hosting.System>> GetSystem(int systemId, CancellationToken cancellationToken = new CancellationToken())
    {
        return Task.FromResult(new WrappedHttpResponse<PELNERIX.Hosting.System>
        {
            Data = new PELNERIX.Hosting.System
            {
                ConfigSchema = _testDataSource.GetConnectorRegistrationSchema(),
                SettingsSchema = "",
                Settings = "",
                Id = systemId
            },
            StatusCode = 200,
            Successful = true
        });
    }

    /// <summary>
    /// The generic, name-based overloads are not supported. Callers must use the overload that
    /// takes an int systemId.
    /// </summary>
    public Task<WrappedHttpResponse<T>> GetSystemConfiguration<T>(int subscriberId, string systemName,
        CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// subscriberId is ignored and Id echoes systemId. The values are the connector registration
    /// values that match the schema returned by GetSystem(int).
    /// </summary>
    public Task<WrappedHttpResponse<SystemConfig>> GetSystemConfiguration(int subscriberId, int systemId, CancellationToken cancellationToken = new CancellationToken())
    {
        return Task.FromResult(new WrappedHttpResponse<SystemConfig>
        {
            Data = new SystemConfig
            {
                Configuration = _testDataSource.GetConnectorRegistrationValuesJson(),
                Id = systemId
            },
            StatusCode = 200,
            Successful = true
        });
    }

    public Task<WrappedHttpResponse<T>> GetSystemConfiguration<T>(Guid subscriberKey, string systemName,
        CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotSupportedException();
    }

    public Task<HttpResponseMessage> GetWellKnownKeys(int subscriberId,
        CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotSupportedException();
    }

    public Task<WrappedHttpResponse<LegacyFileUploadResponse>> LegacyFileUpload(int subscriberId, string filename, Stream fileContent, CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotSupportedException();
    }

    public Task<WrappedHttpResponse> StartCoordinatorServiceSaga(Guid coordinatorServiceJobId, IEnumerable<int> serviceConfigurationIds, Guid? scheduleJobId = null,
        int? scheduleId = null, CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotSupportedException();
    }

    public Task<WrappedHttpResponse> UpdateOAuthSystemCredential(UpdateOAuthSystemCredentialRequest request,
        CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// id and description are ignored. The JsonDocument is passed on to the data source and is not
    /// disposed here.
    /// </summary>
    public Task<HttpResponseMessage> UpdateServiceConfiguration(int id, string description, JsonDocument configuration,
        CancellationToken cancellationToken = new CancellationToken())
    {
        _testDataSource.UpdateServiceConfigurationValues(configuration);
        // Returns an already-completed OK response with no content, after the data source call has
        // finished.
        return Task.FromResult(new HttpResponseMessage
        {
            StatusCode = HttpStatusCode.OK
        });
    }

    /// <summary>
    /// Unlike the service configuration, the system configuration cannot be changed through this
    /// client.
    /// </summary>
    public Task<HttpResponseMessage> UpdateSystemConfiguration(int id, JsonDocument configuration,
        CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotSupportedException();
    }
}
