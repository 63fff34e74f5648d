using System;

namespace PELNERIX.Hosting
{
    /// <summary>
    ///     Container that provides the contents of ServiceRunContext payload
    /// </summary>
    public interface IHostContext
    {
        /// <summary>
        ///     Get system subscriber
        /// </summary>
        /// <returns></returns>
        Subscriber GetSubscriber();

        /// <summary>
        ///     Get the Service Config
        /// </summary>
        /// <returns></returns>
        ServiceConfig GetServiceConfig();

        /// <summary>
        ///     Get the System Config
        /// </summary>
        /// <returns></returns>
        SystemConfig GetSystemConfig();

        /// <summary>
        ///     Get the System
        /// </summary>
        /// <returns></returns>
        System GetSystem();

        /// <summary>
        ///     Get the Service
        /// </summary>
        /// <returns></returns>
        Service GetService();

        /// <summary>
        ///     Get the ServiceRunRequest
        /// </summary>
        /// <returns></returns>
        ServiceRunRequest GetServiceRunRequest();

        /// <summary>
        ///     Get the ServiceDependencyContainer for Scoping dependency injection by job
        /// </summary>
        /// <returns></returns>
        IServiceProvider GetDependencyContainer();
    }
}
