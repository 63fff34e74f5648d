/*
 * Settable action handler options; the operation origin defaults to the internal platform.
 */
using PELNERIX.Hosting.CacheWriter;

namespace PELNERIX.Hosting.Action
{
    public class ActionHandlerConfig : IActionHandlerConfig
    {
        public bool ProcessQueuedEvent { get; set; }
        public OperationOrigin OperationOrigin { get; set; } = OperationOrigin.InternalPlatform;
    }
}
