using System.Threading;
using System.Threading.Tasks;
using PELNERIX.Hosting.Action;
using PELNERIX.Hosting.ServiceRun;

namespace PELNERIX.Hosting
{
    /// <summary>
    ///     Defines a process handling a service run request
    /// </summary>
    public interface IServiceRunner
    {
        /// <summary>
        ///     Initialize the context of the Service handel.
        /// </summary>
        /// <param name="serviceRunMessage"></param>
        /// <returns></returns>
        Task InitializeContext(ServiceRunMessage serviceRunMessage);


        /// <summary>
        ///     Validate the context of the host handler service
        /// </summary>
        Task<bool> ValidateContext();

        /// <summary>
        ///     Set the host's service context configuration
        /// </summary>
        Task<ServiceContextConfiguration> GetServiceContextConfiguration();

        /// <summary>
        ///     Executes a service run
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task RunAsync(CancellationToken cancellationToken);
    }
}
