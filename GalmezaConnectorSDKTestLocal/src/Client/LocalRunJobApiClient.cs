/*
 * Mimics the job API without a server. Dequeuing always yields a successful run message, and
 * status updates always report success without recording anything.
 */
using PELNERIX.Hosting.Client.JobApi;
using PELNERIX.Hosting.Client;
using PELNERIX.Hosting.ServiceRun;

namespace Galmeza.Connector.SDK.Test.Local.Client;

public class LocalRunJobApiClient : IJobApiClient
{
    /// <summary>
    /// The queue name is ignored and the queue never appears empty. Each call returns a new random
    /// JobId, with the service, system and subscriber ids all set to zero.
    /// </summary>
    public Task<WrappedHttpResponse<ServiceRunMessage>> DequeueJobRunRequest(string queueName, CancellationToken cancellationToken = new CancellationToken())
    {
        return Task.FromResult<WrappedHttpResponse<ServiceRunMessage>>(new WrappedHttpResponse<ServiceRunMessage>
        {
            StatusCode = 200,
            Successful = true,
            Data = new ServiceRunMessage
            {
                JobId = Guid.NewGuid(),
                ServiceId = 0,
                SystemId = 0,
                SubscriberId = 0
            }
        });
    }

    /// <summary>
    /// The job id and status request are not stored, so later calls cannot observe a status set
    /// here.
    /// </summary>
    public Task<WrappedHttpResponse> SetJobStatus(Guid jobId, SetJobStatusRequest statusRequest, CancellationToken cancellationToken = new CancellationToken())
    {
        return Task.FromResult(new WrappedHttpResponse
        {
            StatusCode = 200,
            Successful = true
        });
    }
}
