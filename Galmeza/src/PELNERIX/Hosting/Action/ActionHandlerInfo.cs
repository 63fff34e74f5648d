/*
 * Holds a handler type together with its configuration and action path. The constructor stores all
 * three arguments as given, without null checks, and the getter-only properties cannot be changed
 * afterwards.
 */
using PELNERIX.Hosting.SystemInterface;
using System;

namespace PELNERIX.Hosting.Action
{
    public class ActionHandlerInfo
    {
        public IActionHandlerConfig QueuedActionHandlerConfig { get; }
        public ActionPath DataObjectActionEndpoint { get; }
        public Type HandlerType { get; }

        public ActionHandlerInfo(Type handlerType, IActionHandlerConfig queuedActionHandlerConfig, ActionPath dataObjectActionEndpoint)
        {
            HandlerType = handlerType;
            QueuedActionHandlerConfig = queuedActionHandlerConfig;
            DataObjectActionEndpoint = dataObjectActionEndpoint;
        }
    }
}
