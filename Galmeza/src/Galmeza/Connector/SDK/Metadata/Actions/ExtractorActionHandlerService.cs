/*
 * Collects action handler registrations into ResolvedActionHandlers instead of running them, and
 * callers read that list after registration. RunAsync always throws. Each registration call
 * appends one entry with the module id, the action and data object url parts, and the types it
 * knows.
 */
using PELNERIX.Hosting.Action;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Galmeza.Connector.SDK.Abstraction.Hosting;

namespace Galmeza.Connector.SDK.Metadata.Actions;

public class ExtractorActionHandlerService : IActionHandlerService
{
    /// <summary>
    /// Entries are appended in call order and never deduplicated, so registering the same path
    /// twice yields two entries.
    /// </summary>
    public readonly List<ActionHandlerDefinition> ResolvedActionHandlers = new();

    public Task RunAsync(CancellationToken cancellationToken)
    {
        throw new NotImplementedException("Does not need to be implemented for the extractor.");
    }

    public void RegisterHandlerForDataObjectAction<T>(string moduleId, string dataObjectUrlPart, string actionUrlPart, IActionHandlerConfig config)
    {
        // No data object type is known here, so DataObjectType stays null.
        ResolvedActionHandlers.Add(new()
        {
            ModuleId = moduleId,
            ActionKey = actionUrlPart,
            ActionHandlerType = typeof(T),
            DataObjectKey = dataObjectUrlPart,
        });
    }

    public void RegisterHandlerForDataObjectAction<THandler, TDataObject>(string moduleId, string dataObjectUrlPart, string actionUrlPart, IActionHandlerConfig config)
    {
        ResolvedActionHandlers.Add(new()
        {
            ModuleId = moduleId,
            ActionKey = actionUrlPart,
            ActionHandlerType = typeof(THandler),
            DataObjectKey = dataObjectUrlPart,
            DataObjectType = typeof(TDataObject),
        });
    }

    public void RegisterHandlerForDataObjectAction<THandler, TDataObject>(string moduleId, string actionUrlPart, IActionHandlerConfig config)
    {
        // Takes the data object url part from TDataObject instead of a parameter; otherwise this
        // overload matches the one above.
        var dataObjectUrlPart = typeof(TDataObject).DataObjectUrlPart();
        ResolvedActionHandlers.Add(new()
        {
            ModuleId = moduleId,
            ActionKey = actionUrlPart,
            ActionHandlerType = typeof(THandler),
            DataObjectKey = dataObjectUrlPart,
            DataObjectType = typeof(TDataObject),
        });
    }
}
