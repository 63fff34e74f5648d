using PELNERIX.Hosting;
using PELNERIX.Hosting.Action;
using PELNERIX.Hosting.CacheWriter;
using PELNERIX.Hosting.Client.AppNetwork;
using PELNERIX.Hosting.SystemInterface;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Hosting;
using Galmeza.Connector.SDK.Hosting.Configuration;
using Microsoft.Extensions.Logging;
using ActionHandlerService = PELNERIX.Hosting.Action.ActionHandlerService;

namespace Galmeza.Connector.SDK.Action
{
    /// <summary>
    /// A generic action handler service.  Used by the generated connector.
    /// </summary>
    /// <typeparam name="TConfig">The generic configuration type for the service.</typeparam>
    public class GenericActionHandlerService<TConfig> : ActionHandlerService, IActionHandlerService 
    {
        /// <summary>
        /// Used to build the lowercase endpoint paths that handlers and cache syncs are keyed by.
        /// </summary>
        private readonly ConnectorDefinition _connectorDefinition;
        private readonly IActionObjectTracker _dataObjectTracker;
        private readonly IActionHandlerServiceDefinition<TConfig> _serviceDefinition;
        private readonly ILogger _logger;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="hostContext">The host context</param>
        /// <param name="appNetworkClient">The app network client</param>
        /// <param name="serviceDefinition">THe service definition for the handler service</param>
        /// <param name="connectorDefinition">The connector definition</param>
        /// <param name="dataObjectTracker">The service that tracks data objects</param>
        /// <param name="config">The service's configuration</param>
        /// <param name="logger">Service logger</param>
        /// <param name="hostConnectionContext">The host connection context</param>
        /// <param name="useNewtonsoft"></param>
        public GenericActionHandlerService(IHostContext hostContext, IAppNetworkClient appNetworkClient, IActionHandlerServiceDefinition<TConfig> serviceDefinition, ConnectorDefinition connectorDefinition, IActionObjectTracker dataObjectTracker, TConfig config, ILogger<ActionHandlerService> logger, IHostConnectionContext hostConnectionContext, bool useNewtonsoft = false) :
            base(hostContext, appNetworkClient, logger, hostConnectionContext, useNewtonsoft)
        {
            _connectorDefinition = connectorDefinition;
            _dataObjectTracker = dataObjectTracker;
            _serviceDefinition = serviceDefinition;
            _logger = logger;

            // Runs last in the constructor so the definition can register handlers against a fully
            // set up service; the fields above are already assigned when it calls back in.
            serviceDefinition.ConfigureService(this, config);
        }



        /// <summary>
        /// Register an action handler for given module, data object, and action.
        /// </summary>
        [Obsolete]
        public void RegisterHandlerForDataObjectAction<THandler>(string moduleId, string dataObjectUrlPart, string actionUrlPart, IActionHandlerConfig config)
        {
            // The data object type is recorded as object, since this overload has no data object
            // type parameter.
            _dataObjectTracker.RegisterPath<THandler, object>(moduleId, dataObjectUrlPart, actionUrlPart);
            // Lowercased so that path matching does not depend on the casing of the module, data
            // object or action parts.
            var path = _connectorDefinition.BuildDataObjectActionEndpoint(moduleId, dataObjectUrlPart, actionUrlPart).ToLower();
            RegisterHandlerForDataObjectAction<THandler>(path, config);
        }


        /// <summary>
        /// Register an action handler for given module, data object, and action.  
        /// </summary>
        /// <typeparam name="THandler">The type of action handler</typeparam>
        /// <typeparam name="TDataObject">The type of the data object.</typeparam>
        /// <param name="moduleId">Id of the module</param>
        /// <param name="actionUrlPart">Unique text for action that is in the url path</param>
        /// <param name="config">Action handler configuration.  This is for allowing or disallowing subscribers ability to run these actions.</param>
        public void RegisterHandlerForDataObjectAction<THandler, TDataObject>(string moduleId, string actionUrlPart, IActionHandlerConfig config)
        {
            // The url part is taken from the data object type, so callers need only the module and
            // action.
            var dataObjectUrlPart = typeof(TDataObject).DataObjectUrlPart();
            RegisterHandlerForDataObjectAction<THandler, TDataObject>(moduleId, dataObjectUrlPart, actionUrlPart, config);
        }

        /// <summary>
        /// Register an action handler for given module, data object url path, and action url path.
        /// </summary>
        /// <typeparam name="THandler">The type of action handler</typeparam>
        /// <typeparam name="TDataObject">The type of the data object.</typeparam>
        /// <param name="moduleId">Id of the module</param>
        /// <param name="dataObjectUrlPart">Unique text for data object that is in the url path</param>
        /// <param name="actionUrlPart">Unique text for action that is in the url path</param>
        /// <param name="config">Action handler configuration.  This is for allowing or disallowing subscribers ability to run these actions.</param>
        public void RegisterHandlerForDataObjectAction<THandler, TDataObject>(string moduleId, string dataObjectUrlPart, string actionUrlPart, IActionHandlerConfig config)
        {
            // The path is registered with the tracker before the handler is registered, so the
            // tracker already knows the path when the handler is registered under it.
            _dataObjectTracker.RegisterPath<THandler, TDataObject>(moduleId, dataObjectUrlPart, actionUrlPart);
            var path = _connectorDefinition.BuildDataObjectActionEndpoint(moduleId, dataObjectUrlPart, actionUrlPart).ToLower();
            RegisterHandlerForDataObjectAction<THandler>(path, config);
        }

        /// <summary>
        /// Cache changes in the older CacheChanges form are still synced through the base class,
        /// and the batched collections are synced afterwards, so both forms from one outcome are
        /// applied.
        /// </summary>
        private protected override async Task HandleCacheChanges(ActionHandlerOutcome outcome, OperationOrigin operationOrigin)
        {
            // An empty or null list skips the base sync and the warning, so outcomes that use only
            // the batched collections log nothing.
            if (outcome.CacheChanges is not null && outcome.CacheChanges.Any())
            {
                _logger.LogWarning("Implementation is still using the old CacheChanges instead of the BatchCacheChanges. This should be updated as soon as possible.");
                await base.HandleCacheChanges(outcome, operationOrigin);
            }

            // Each collection is synced on its own in order, one call per data object path; an
            // empty sequence syncs nothing.
            foreach (var cacheSyncCollection in outcome.CacheChangeCollections)
            {
                var dataObjectUrlPart = cacheSyncCollection.DataObjectType.DataObjectUrlPart(); 
                // A collection without its own module id falls back to the module of this service
                // definition.
                var moduleId = cacheSyncCollection.ModuleId ?? _serviceDefinition.ModuleId;
                var endpoint = _connectorDefinition.BuildDataObjectEndpoint(moduleId, dataObjectUrlPart);
                var path = new DataObjectPath(endpoint);
                await SyncCacheChanges(path, cacheSyncCollection.CacheChanges, operationOrigin).ConfigureAwait(false);
            }
        }
    }
}
