/*
 * Calls a remote HTTP API through one injected HttpClient whose base address is set once from
 * options in the constructor, so every method sends a route relative to that address. Each method
 * puts ids, keys or names into the route path or query string, sends a GET or POST, and usually
 * packs the status code, the success flag, the body deserialized only on success, and the body
 * stream into a WrappedHttpResponse. Some update and key calls return the HttpResponseMessage
 * unchanged instead. Create-configuration and file-upload calls return early on failure and
 * reshape the successful body before wrapping it.
 */
using PELNERIX.Hosting.Client.PortalApi.Models;
using PELNERIX.Hosting.ServiceRun;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SystemModel = PELNERIX.Hosting.System;

namespace PELNERIX.Hosting.Client.PortalApi
{
    public class PortalApiClient : IPortalApiClient
    {
        /// <summary>
        /// The one client every method sends through; its BaseAddress is set in the constructor and
        /// all routes below depend on it.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Requires options with BaseUrl set: new Uri throws on a null or relative string, and
        /// HttpClient refuses a BaseAddress change after it has sent its first request.
        /// </summary>
        public PortalApiClient(HttpClient httpClient, IOptions<PortalApiOptions> clientOptions)
        {
            _httpClient = httpClient;
            // Routes below have no leading slash, so they resolve relative to this address: a base
            // ending in "/portal/" keeps that segment, while one ending in "/portal" has it
            // replaced by the route.
            _httpClient.BaseAddress = new Uri(clientOptions.Value.BaseUrl);
        }

        /// <summary>
        /// Creates a run record for a service configuration whose id travels in the path; the POST
        /// carries no body.
        /// </summary>
        public async Task<WrappedHttpResponse<ServiceRunMessage>> CreateServiceRunMessage(int serviceConfigurationId, CancellationToken cancellationToken = default)
        {
            // Passing null content sends the POST with no request body.
            var response = await _httpClient.PostAsync($"api/ServiceRunnerJobLogs/Create/{serviceConfigurationId}", null, cancellationToken).ConfigureAwait(false);
            // Data is only deserialized for a 2xx status and stays null otherwise; RawContent is
            // read in both cases so callers can inspect error bodies.
            return new WrappedHttpResponse<ServiceRunMessage>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<ServiceRunMessage>(cancellationToken).ConfigureAwait(false) : null,
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        public async Task<WrappedHttpResponse<ServiceRunRequest>> GetServiceRunRequest(Guid jobId, CancellationToken cancellationToken = default)
        {
            var response = await _httpClient.GetAsync($"api/ServiceRunnerJobLogs/ByJobId/{jobId}", cancellationToken).ConfigureAwait(false);
            // The explicit options let enum properties be read from their names as strings;
            // because they replace the web defaults the other reads use, property names here are
            // matched case-sensitively.
            return new WrappedHttpResponse<ServiceRunRequest>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<ServiceRunRequest>(new JsonSerializerOptions
                {
                    Converters = { new JsonStringEnumConverter() }
                }, cancellationToken: cancellationToken).ConfigureAwait(false) : null,
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// The subscriber id is sent as the orgId query value, while the system id goes in the
        /// path.
        /// </summary>
        public async Task<WrappedHttpResponse<SystemConfig>> GetSystemConfiguration(int subscriberId, int systemId, CancellationToken cancellationToken = default)
        {
            var response = await _httpClient.GetAsync($"api/Systems/{systemId}/Configuration?orgId={subscriberId}", cancellationToken).ConfigureAwait(false);
            return new WrappedHttpResponse<SystemConfig>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<SystemConfig>(cancellationToken).ConfigureAwait(false) : null,
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Looks the configuration up by the system's name and deserializes it into the caller's
        /// type.
        /// </summary>
        public async Task<WrappedHttpResponse<T>> GetSystemConfiguration<T>(int subscriberId, string systemName, CancellationToken cancellationToken = default)
        {
            // Escaping keeps names with spaces or symbols intact in the query, for example "A B&C"
            // becomes "A%20B%26C".
            var response = await _httpClient.GetAsync($"api/Systems/Configuration?orgId={subscriberId}&systemName={Uri.EscapeDataString(systemName)}", cancellationToken).ConfigureAwait(false);
            // On failure Data is default(T), which is null for reference types but zero or false
            // for value types such as int or bool.
            return new WrappedHttpResponse<T>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<T>(cancellationToken).ConfigureAwait(false) : default,
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// The same lookup, with the organisation given by its Guid key.
        /// </summary>
        public async Task<WrappedHttpResponse<T>> GetSystemConfiguration<T>(Guid subscriberKey, string systemName, CancellationToken cancellationToken = default)
        {
            // A Guid interpolates in its hyphenated form of hex digits and hyphens, so unlike the
            // system name it needs no escaping.
            var response = await _httpClient.GetAsync($"api/Systems/Configuration/bykey?orgKey={subscriberKey}&systemName={Uri.EscapeDataString(systemName)}", cancellationToken).ConfigureAwait(false);
            return new WrappedHttpResponse<T>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<T>(cancellationToken).ConfigureAwait(false) : default,
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Fetches a system by its Guid key; the int overload below uses a different route and adds
        /// show=true to the query.
        /// </summary>
        public async Task<WrappedHttpResponse<SystemModel>> GetSystem(Guid systemKey, CancellationToken cancellationToken = default)
        {
            var response = await _httpClient.GetAsync($"api/Systems/byKey/{systemKey}", cancellationToken).ConfigureAwait(false);
            return new WrappedHttpResponse<SystemModel>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<SystemModel>(cancellationToken).ConfigureAwait(false) : null,
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Looks the system up by numeric id in the path, with show=true always appended.
        /// </summary>
        public async Task<WrappedHttpResponse<SystemModel>> GetSystem(int systemId, CancellationToken cancellationToken = default)
        {
            var response = await _httpClient.GetAsync($"api/Systems/{systemId}?show=true", cancellationToken).ConfigureAwait(false);
            return new WrappedHttpResponse<SystemModel>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<SystemModel>(cancellationToken).ConfigureAwait(false) : null,
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Fetches one service by id; Data is null on any non-2xx status.
        /// </summary>
        public async Task<WrappedHttpResponse<Service>> GetService(int serviceId, CancellationToken cancellationToken = default)
        {
            var response = await _httpClient.GetAsync($"api/Services/Find/{serviceId}", cancellationToken).ConfigureAwait(false);
            return new WrappedHttpResponse<Service>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<Service>(cancellationToken).ConfigureAwait(false) : null,
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Lists the services of a system; a successful JSON empty array yields a zero-length Data
        /// array, not null.
        /// </summary>
        public async Task<WrappedHttpResponse<Service[]>> GetAppServices(int systemId, CancellationToken cancellationToken = default)
        {
            var response = await _httpClient.GetAsync($"api/Services/Get?systemId={systemId}", cancellationToken).ConfigureAwait(false);
            return new WrappedHttpResponse<Service[]>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<Service[]>(cancellationToken).ConfigureAwait(false) : null,
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Fetches one service configuration by its id in the path.
        /// </summary>
        public async Task<WrappedHttpResponse<ServiceConfig>> GetServiceConfig(int serviceConfigId, CancellationToken cancellationToken = default)
        {
            var response = await _httpClient.GetAsync($"api/ServiceConfigurations/{serviceConfigId}", cancellationToken).ConfigureAwait(false);
            return new WrappedHttpResponse<ServiceConfig>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<ServiceConfig>(cancellationToken).ConfigureAwait(false) : null,
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Lists an organisation's service configurations, with the subscriber id sent as the
        /// OrganizationId query value.
        /// </summary>
        public async Task<WrappedHttpResponse<ServiceConfigDetailedResponse[]>> GetServiceConfigs(int subscriberId, CancellationToken cancellationToken = default)
        {
            var response = await _httpClient.GetAsync($"api/ServiceConfigurations?OrganizationId={subscriberId}", cancellationToken).ConfigureAwait(false);
            return new WrappedHttpResponse<ServiceConfigDetailedResponse[]>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<ServiceConfigDetailedResponse[]>(cancellationToken).ConfigureAwait(false) : null,
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// The request is serialized with web defaults; on a non-2xx status the method returns
        /// early with null Data and does not try to parse the body.
        /// </summary>
        public async Task<WrappedHttpResponse<ServiceConfig>> CreateServiceConfiguration(CreateServiceConfigurationRequest serviceConfigurationRequest, CancellationToken cancellationToken = default)
        {
            var response = await _httpClient.PostAsJsonAsync($"api/ServiceConfigurations", serviceConfigurationRequest, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return new WrappedHttpResponse<ServiceConfig>()
                {
                    StatusCode = (int)response.StatusCode,
                    Successful = response.IsSuccessStatusCode,
                    Data = null,
                    RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
                };
            }
            // A body of JSON null yields null here, which skips the overwrite below and returns
            // Successful true with null Data.
            var serviceConfigResult = await response.Content.ReadFromJsonAsync<ServiceConfig>(cancellationToken);
            if (serviceConfigResult != null)
            {
                // Workaround for saved config being serialized in one of its inner properties that request hadn't done.
                serviceConfigResult.Configuration = serviceConfigurationRequest.Configuration;
                // The description is copied back from the request too, so Data always carries what
                // the caller sent for both fields.
                serviceConfigResult.Description = serviceConfigurationRequest.Description;
            }
            // RawContent is read after the body was already parsed, on the same content.
            return new WrappedHttpResponse<ServiceConfig>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = serviceConfigResult,
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Returns the HttpResponseMessage unchanged: PostAsJsonAsync does not throw on error
        /// statuses, so the caller must check the status itself and owns the response.
        /// </summary>
        public async Task<HttpResponseMessage> UpdateServiceConfiguration(int id, string description, JsonDocument configuration, CancellationToken cancellationToken = default)
        {
            var saveRequest = new SaveServiceConfigurationRequest()
            {
                Description = description,
                Configuration = configuration
            };
            return await _httpClient.PostAsJsonAsync($"api/ServiceConfigurations/{id}/v2", saveRequest, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike the service update, the id goes in the body and not in the route.
        /// </summary>
        public async Task<HttpResponseMessage> UpdateSystemConfiguration(int id, JsonDocument configuration, CancellationToken cancellationToken = default)
        {
            var saveRequest = new SaveSystemConfigurationRequest()
            {
                Id = id,
                Configuration = configuration
            };
            return await _httpClient.PostAsJsonAsync($"api/Systems/SaveConfiguration/v2", saveRequest, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Fetches an organisation by numeric id through its Light route.
        /// </summary>
        public async Task<WrappedHttpResponse<Subscriber>> GetSubscriber(int subscriberId, CancellationToken cancellationToken = default)
        {
            var response = await _httpClient.GetAsync($"api/Organizations/{subscriberId}/Light", cancellationToken).ConfigureAwait(false);
            return new WrappedHttpResponse<Subscriber>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<Subscriber>(cancellationToken).ConfigureAwait(false) : null,
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Same lookup keyed by Guid, using the bykey route segment.
        /// </summary>
        public async Task<WrappedHttpResponse<Subscriber>> GetSubscriber(Guid subscriberKey, CancellationToken cancellationToken = default)
        {
            var response = await _httpClient.GetAsync($"api/Organizations/bykey/{subscriberKey}/Light", cancellationToken).ConfigureAwait(false);
            return new WrappedHttpResponse<Subscriber>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<Subscriber>(cancellationToken).ConfigureAwait(false) : null,
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Fetches one sequence job log by id into a ScheduleInfoResponse.
        /// </summary>
        public async Task<WrappedHttpResponse<ScheduleInfoResponse>> GetServiceSequenceScheduleJobLog(int serviceScheduleJobLogId, CancellationToken cancellationToken = default)
        {
            var response = await _httpClient.GetAsync($"api/ServiceSequenceJobLogs/{serviceScheduleJobLogId}", cancellationToken).ConfigureAwait(false);
            return new WrappedHttpResponse<ScheduleInfoResponse>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<ScheduleInfoResponse>(cancellationToken).ConfigureAwait(false) : null,
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Starts a coordinated run for a set of configuration ids; the optional schedule job id
        /// and schedule id are sent as JSON null when not given.
        /// </summary>
        public async Task<WrappedHttpResponse> StartCoordinatorServiceSaga(Guid coordinatorServiceJobId, IEnumerable<int> serviceConfigurationIds, Guid? scheduleJobId = null, int? scheduleId = null, CancellationToken cancellationToken = default)
        {
            // The anonymous object is serialized with web defaults, so its properties go out
            // camel-cased, for example coordinatorServiceJobId.
            var response = await _httpClient.PostAsJsonAsync(
                $"api/Services/coordinator/start", new
                {
                    CoordinatorServiceJobId = coordinatorServiceJobId,
                    ServiceConfigurationIds = serviceConfigurationIds,
                    ScheduleJobId = scheduleJobId,
                    ScheduleId = scheduleId
                }, cancellationToken).ConfigureAwait(false);
            // The non-generic wrapper has no Data, only status, success flag and body stream.
            return
                new WrappedHttpResponse()
                {
                    StatusCode = (int)response.StatusCode,
                    Successful = response.IsSuccessStatusCode,
                    RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
                };
        }

        /// <summary>
        /// Uploads one file as multipart form data; the stream is read from its current position
        /// while PostAsync runs, so it must stay open until the call completes.
        /// </summary>
        public async Task<WrappedHttpResponse<LegacyFileUploadResponse>> LegacyFileUpload(int subscriberId, string filename, global::System.IO.Stream fileContent, CancellationToken cancellationToken = default)
        {
            var content = new MultipartFormDataContent();
            // Create file content.
            var fileStreamContent = new StreamContent(fileContent);
            // Marks the part as an attachment carrying the caller's file name; the part is added
            // without a form field name.
            fileStreamContent.Headers.ContentDisposition = new global::System.Net.Http.Headers.ContentDispositionHeaderValue("attachment")
            {
                FileName = filename
            };
            content.Add(fileStreamContent);

            // Send content.
            var response = await _httpClient.PostAsync($"api/Upload?organizationId={subscriberId}", content, cancellationToken).ConfigureAwait(false);
            // Failure returns early with null Data, so no array parsing is tried on error bodies.
            if (!response.IsSuccessStatusCode)
            {
                return new WrappedHttpResponse<LegacyFileUploadResponse>()
                {
                    StatusCode = (int)response.StatusCode,
                    Successful = response.IsSuccessStatusCode,
                    Data = null,
                    RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
                };
            }

            // The endpoint answers with an array; only its first element is kept, so [a, b] gives
            // a, and an empty array or JSON null gives null Data.
            var legacyFileUploadResult = await response.Content.ReadFromJsonAsync<LegacyFileUploadResponse[]>(cancellationToken).ConfigureAwait(false);
            return new WrappedHttpResponse<LegacyFileUploadResponse>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = legacyFileUploadResult?.FirstOrDefault(),
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Returns the HttpResponseMessage unchanged; the caller reads the key material and checks
        /// the status.
        /// </summary>
        public async Task<HttpResponseMessage> GetWellKnownKeys(int subscriberId, CancellationToken cancellationToken = default)
        {
            return await _httpClient.GetAsync($"api/encryption/{subscriberId}/keys", cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The app name is placed as the ProviderName query value without escaping, unlike the
        /// system-name lookups above.
        /// </summary>
        public async Task<WrappedHttpResponse<OAuthSystemCredentialResponse>> GetOAuthSystemCredential(int subscriberId, string appName, CancellationToken cancellationToken = default)
        {
            var response = await _httpClient.GetAsync($"api/OAuth/SystemCredentials?SubscriberId={subscriberId}&ProviderName={appName}", cancellationToken).ConfigureAwait(false);
            return new WrappedHttpResponse<OAuthSystemCredentialResponse>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<OAuthSystemCredentialResponse>(cancellationToken).ConfigureAwait(false) : null,
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Creates a credential through the Create route and returns the created record on success.
        /// </summary>
        public async Task<WrappedHttpResponse<OAuthSystemCredentialResponse>> CreateOAuthSystemCredential(CreateOAuthSystemCredentialRequest request, CancellationToken cancellationToken = default)
        {
            var response = await _httpClient.PostAsJsonAsync($"api/OAuth/SystemCredentials/Create", request, cancellationToken).ConfigureAwait(false);
            return new WrappedHttpResponse<OAuthSystemCredentialResponse>()
            {
                StatusCode = (int)response.StatusCode,
                Successful = response.IsSuccessStatusCode,
                Data = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<OAuthSystemCredentialResponse>(cancellationToken).ConfigureAwait(false) : null,
                RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
            };
        }

        /// <summary>
        /// Updates through the base SystemCredentials route, without Create; only status, success
        /// flag and body stream come back.
        /// </summary>
        public async Task<WrappedHttpResponse> UpdateOAuthSystemCredential(UpdateOAuthSystemCredentialRequest request, CancellationToken cancellationToken = default)
        {
            var response = await _httpClient.PostAsJsonAsync("api/OAuth/SystemCredentials", request, cancellationToken).ConfigureAwait(false);
            return
                new WrappedHttpResponse()
                {
                    StatusCode = (int)response.StatusCode,
                    Successful = response.IsSuccessStatusCode,
                    RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
                };
        }
    }
}
