using System;
using System.Threading;
using System.Threading.Tasks;
using PELNERIX.Hosting.Client.AppNetwork;
using PELNERIX.Hosting.ServiceRun;

namespace PELNERIX.Hosting.Client.JobApi
{
    /// <summary>
    ///     Job API interface
    /// </summary>
    public interface IJobApiClient
    {
        /// <summary>
        ///     Get a queued service run request off of a queue
        /// </summary>
        /// <param name="queueName"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<WrappedHttpResponse<ServiceRunMessage>> DequeueJobRunRequest(string queueName, CancellationToken cancellationToken = default);

        /// <summary>
        ///     Set the status of a job run request
        /// </summary>
        /// <param name="jobId"></param>
        /// <param name="statusRequest"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<WrappedHttpResponse> SetJobStatus(Guid jobId, SetJobStatusRequest statusRequest,
            CancellationToken cancellationToken = default);
    }
}
