/*
 * Asynchronous portal calls that read or change service run messages, systems, services, service
 * and system configurations, subscribers, file uploads, schedule logs and OAuth system
 * credentials. Most calls return a WrappedHttpResponse, typed when a body is read. The two
 * configuration updates and GetWellKnownKeys return a raw HttpResponseMessage instead, so callers
 * check status themselves. Every method accepts an optional cancellation token that defaults to
 * none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PELNERIX.Hosting.Client.PortalApi.Models;
using PELNERIX.Hosting.ServiceRun;

namespace PELNERIX.Hosting.Client.PortalApi;

public interface IPortalApiClient
{
    Task<WrappedHttpResponse<ServiceRunMessage>> CreateServiceRunMessage(int serviceConfigurationId, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<ServiceRunRequest>> GetServiceRunRequest(Guid jobId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The generic overload returns the system configuration as T, found by subscriber id and
    /// system name; the next overload uses a system id and returns SystemConfig.
    /// </summary>
    Task<WrappedHttpResponse<T>> GetSystemConfiguration<T>(int subscriberId, string systemName, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<SystemConfig>> GetSystemConfiguration(int subscriberId, int systemId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Same generic lookup as above, but keyed by the subscriber's Guid key instead of its numeric
    /// id.
    /// </summary>
    Task<WrappedHttpResponse<T>> GetSystemConfiguration<T>(Guid subscriberKey, string systemName, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<System>> GetSystem(Guid systemKey, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<System>> GetSystem(int systemId, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<Service>> GetService(int serviceId, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<ServiceConfig>> GetServiceConfig(int serviceConfigId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Sends a new description and JSON configuration for a service configuration id; the outcome
    /// must be read from the raw response.
    /// </summary>
    Task<HttpResponseMessage> UpdateServiceConfiguration(int id, string description, JsonDocument configuration, CancellationToken cancellationToken = default);
    Task<HttpResponseMessage> UpdateSystemConfiguration(int id, JsonDocument configuration, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<Subscriber>> GetSubscriber(int subscriberId, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<Subscriber>> GetSubscriber(Guid subscriberKey, CancellationToken cancellationToken = default);
    /// <summary>
    /// Uploads a file stream under a file name for a subscriber and returns the upload response.
    /// </summary>
    Task<WrappedHttpResponse<LegacyFileUploadResponse>> LegacyFileUpload(int subscriberId, string filename, Stream fileContent, CancellationToken cancellationToken = default);
    Task<HttpResponseMessage> GetWellKnownKeys(int subscriberId, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<Service[]>> GetAppServices(int systemId, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<ServiceConfigDetailedResponse[]>> GetServiceConfigs(int subscriberId, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<ServiceConfig>> CreateServiceConfiguration(CreateServiceConfigurationRequest serviceConfigurationRequest, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<ScheduleInfoResponse>> GetServiceSequenceScheduleJobLog(int serviceScheduleJobLogId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Starts a coordinator saga for a job id over a set of service configuration ids; the schedule
    /// job id and schedule id are optional and default to null.
    /// </summary>
    Task<WrappedHttpResponse> StartCoordinatorServiceSaga(Guid coordinatorServiceJobId, IEnumerable<int> serviceConfigurationIds, Guid? scheduleJobId = default, int? scheduleId = default, CancellationToken cancellationToken = default);
    /// <summary>
    /// Gets, creates and updates an app's OAuth system credential; only the update returns no typed
    /// body.
    /// </summary>
    Task<WrappedHttpResponse<OAuthSystemCredentialResponse>> GetOAuthSystemCredential(int subscriberId, string appName, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse<OAuthSystemCredentialResponse>> CreateOAuthSystemCredential(CreateOAuthSystemCredentialRequest request, CancellationToken cancellationToken = default);
    Task<WrappedHttpResponse> UpdateOAuthSystemCredential(UpdateOAuthSystemCredentialRequest request, CancellationToken cancellationToken = default);
}
