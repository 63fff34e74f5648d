using PELNERIX.Hosting;
using PELNERIX.Hosting.Action;
using Json.Schema.Generation;
using System.Text.Json.Serialization;

namespace Galmeza.Connector.SDK.Action
{
    /// <summary>
    /// The default action handler configuration.  This is provided by the Connector SDK for use when no specific configuration is required.
    /// </summary>
    public class DefaultActionHandlerConfig: IActionHandlerConfig
    {
        /// <summary>
        /// Whether the queued action should be processed
        /// </summary>
        [Title("Process this action")]
        public bool ProcessQueuedEvent { get; set; }

        /// <summary>
        /// Denote the source of the operation [default: InternalPlatform].  Use InternalPlatform for operations that are driven by internal platform user action.
        /// </summary>
        [JsonIgnore]
        public OperationOrigin OperationOrigin { get; set; } = OperationOrigin.InternalPlatform;
    }
}
