/*
 * Registers handler and data-object types against a module and action URL parts for the
 * action-handler service, which also inherits RunAsync from IConnectorService.
 */
using System;
using PELNERIX.Hosting.Action;

namespace Galmeza.Connector.SDK.Abstraction.Hosting;
public interface IActionHandlerService : IConnectorService
{
    [Obsolete("Should use one of the RegisterHandlerForDataObjectAction options that defines the both the THandler and TDataObject type parameters.")]
    void RegisterHandlerForDataObjectAction<T>(string moduleId, string dataObjectUrlPart, string actionUrlPart, IActionHandlerConfig config);
    
    void RegisterHandlerForDataObjectAction<THandler, TDataObject>(string moduleId, string dataObjectUrlPart, string actionUrlPart, IActionHandlerConfig config);
    
    /// <summary>
    /// This overload takes no data-object URL part, so only the module id and action URL part
    /// locate the handler.
    /// </summary>
    void RegisterHandlerForDataObjectAction<THandler, TDataObject>(string moduleId, string actionUrlPart, IActionHandlerConfig config);
}
