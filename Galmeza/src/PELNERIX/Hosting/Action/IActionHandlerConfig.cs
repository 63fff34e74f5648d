using System.Text.Json.Serialization;
using Json.Schema.Generation;

namespace PELNERIX.Hosting.Action
{
    /// <summary>
    /// A configuration that allows/dis-allows the service from proceeding with an action or setting certain modes 
    /// </summary>
    public interface IActionHandlerConfig
    {

        /// <summary>
        /// When false the queued action is not to be processed; the default configuration leaves
        /// this false until set.
        /// </summary>
        bool ProcessQueuedEvent { get; set; }

        /// <summary>
        /// Denote the source of the operation [default: InternalPlatform].  Use PartnerApp for operations that are driven by external user action.
        /// </summary>
        OperationOrigin OperationOrigin { get; set; }
    }
}
