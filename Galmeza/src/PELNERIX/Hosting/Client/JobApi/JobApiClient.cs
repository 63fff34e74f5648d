/*
 * Calls the job HTTP API to take the next run request from a named queue and to post a job's
 * status. Each reply is wrapped in a WrappedHttpResponse holding the status code, a success flag
 * and the body. The constructor points the injected HttpClient at JobApiOptions.BaseUrl. Both
 * calls post JSON to relative v1/job-requests paths under that address.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using PELNERIX.Hosting.ServiceRun;
using Microsoft.Extensions.Options;

namespace PELNERIX.Hosting.Client.JobApi;

public class JobApiClient: IJobApiClient
{
    private readonly HttpClient _httpClient;


    public JobApiClient(HttpClient httpClient, IOptions<JobApiOptions> options)
    {
        // Relative paths such as v1/job-requests/dequeue resolve against this address, so a path
        // segment in BaseUrl without a trailing slash is replaced rather than appended to.
        httpClient.BaseAddress = new Uri(options.Value.BaseUrl);
        _httpClient = httpClient;
    }

    public async Task<WrappedHttpResponse<ServiceRunMessage>> DequeueJobRunRequest(string queueName,
        CancellationToken cancellationToken = default)
    {
        // PostAsJsonAsync uses web defaults, which camel-case the anonymous property, so the body
        // is sent as {"queueName": ...}.
        var response = await _httpClient.PostAsJsonAsync(
            "v1/job-requests/dequeue",
            new { queueName },
            cancellationToken
        ).ConfigureAwait(false);
        // Lets enum members of ServiceRunMessage be read from their string names.
        var options = new JsonSerializerOptions();
        options.Converters.Add(new JsonStringEnumConverter());

        // A 204 No Content reply counts as unsuccessful and has null Data; because it is still a
        // 2xx status, RawContent is null as well. Only non-2xx replies expose the body stream.
        return new WrappedHttpResponse<ServiceRunMessage>
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode && response.StatusCode != global::System.Net.HttpStatusCode.NoContent,
            Data = response.IsSuccessStatusCode && response.StatusCode != global::System.Net.HttpStatusCode.NoContent ? 
                await response.Content.ReadFromJsonAsync<ServiceRunMessage>(options, cancellationToken).ConfigureAwait(false) : null,
            RawContent = !response.IsSuccessStatusCode ? await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false) : null
        };
    }

    public async Task<WrappedHttpResponse> SetJobStatus(Guid jobId, SetJobStatusRequest statusRequest, CancellationToken cancellationToken = default)
    {
        // Unlike dequeue, this call returns the body stream whatever the status.
        var response = await _httpClient.PostAsJsonAsync($"v1/job-requests/{jobId}/status", statusRequest, cancellationToken).ConfigureAwait(false);
        return new WrappedHttpResponse()
        {
            StatusCode = (int)response.StatusCode,
            Successful = response.IsSuccessStatusCode,
            RawContent = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false)
        };
    }
}

public class JobApiOptions
{
    public string BaseUrl { get; init; }
}

public class SetJobStatusRequest
{
    public JobStatus JobStatus { get; init; }
    public string ErrorMessage { get; init; }
    public Guid? ScheduleJobId { get; init; }
    public int? ScheduleId { get; init; }
    public Guid? CoordinatorServiceJobId { get; init; }
}
