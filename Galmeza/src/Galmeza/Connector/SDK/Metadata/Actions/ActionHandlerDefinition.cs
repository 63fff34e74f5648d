/*
 * One recorded action handler registration; DataObjectType stays null when no data object type is
 * registered.
 */
using System;

namespace Galmeza.Connector.SDK.Metadata.Actions;

public class ActionHandlerDefinition
{
    public string ModuleId { get; init; } = null!;
    public Type ActionHandlerType { get; init; } = null!;
    public string ActionKey { get; init; } = null!;
    public Type? DataObjectType { get; init; } = null!;
    public string DataObjectKey { get; init; } = null!;
}
