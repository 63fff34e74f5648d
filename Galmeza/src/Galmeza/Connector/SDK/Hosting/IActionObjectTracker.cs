using System;
using PELNERIX.Hosting.Action;

namespace Galmeza.Connector.SDK.Hosting;

/// <summary>
/// Provides the ability for action handlers to tap into the request context to get the data object of the current action processing.
/// </summary>
public interface IActionObjectTracker
{
    /// <summary>
    /// Maps a handler and data object type to a module, data object and action path.
    /// </summary>
    void RegisterPath<THandler, TDataObject>(string moduleId, string dataObjectUrl, string actionUrl);
    
    /// <summary>
    /// This overload registers a path for a reader's data object, without an action.
    /// </summary>
    void RegisterPath<TReader, TDataObject>(string moduleId,string dataObjectUrl);

    /// <summary>
    /// Returns the handler type registered for the path.
    /// </summary>
    Type GetActionHandlerTypeForPath(string moduleId, string dataObjectUrl, string actionUrl);

    Type GetDataObjectTypeForPath(string moduleId, string dataObjectUrl);
}
