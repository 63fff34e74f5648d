/*
 * Stands in for the job API with canned replies. Each dequeue, whatever the queue name, returns a
 * successful connection-test run message, and status updates get a 200 without being stored.
 */
using PELNERIX.Hosting.Client;
using PELNERIX.Hosting.Client.JobApi;
using PELNERIX.Hosting.ServiceRun;

namespace Galmeza.Connector.SDK.Client.Testing;

public class LocalTestJobApiClient : IJobApiClient
{
    /// <summary>
    /// The queue name and cancellation token are ignored, so this call never waits and never
    /// reports an empty queue.
    /// </summary>
    public Task<WrappedHttpResponse<ServiceRunMessage>> DequeueJobRunRequest(string queueName, CancellationToken cancellationToken = default)
    {
        // Fresh ids on every call, so no two dequeued runs share a connection or test id.
        var response = new WrappedHttpResponse<ServiceRunMessage>
        {
            StatusCode = 200,
            Successful = true,
            Data = new ServiceRunMessage
            {
                ConnectionId = Guid.NewGuid(),
                TestId = Guid.NewGuid(),
                MessageType = MessageType.ConnectionTestRunner
            }
        };

        return Task.FromResult(response);
    }

    /// <summary>
    /// The job id and request are discarded, so no status set here can be read back.
    /// </summary>
    public Task<WrappedHttpResponse> SetJobStatus(Guid jobId, SetJobStatusRequest statusRequest, CancellationToken cancellationToken = default)
    {
        var response = new WrappedHttpResponse
        {
            StatusCode = 200,
            Successful = true
        };

        return Task.FromResult(response);
    }
}
