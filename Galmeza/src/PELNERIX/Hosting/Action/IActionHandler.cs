using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.Text.Json;
using PELNERIX.Hosting.SystemInterface;

// ReSharper disable InconsistentNaming

namespace PELNERIX.Hosting.Action
{
    /// <summary>
    ///     Status of an action
    /// </summary>

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public enum ActionStatus
    {
        /// <summary>
        /// Numeric values step through the lifecycle and match the JobStatus numbers for Queued,
        /// Failed and the final success state.
        /// </summary>
        [EnumMember(Value = "Queued")] Queued = 5,
        [EnumMember(Value = "Processing")] Processing = 10,
        [EnumMember(Value = "Failed")] Failed = 20,
        [EnumMember(Value = "Successful")] Successful = 30
    }

    /// <summary>
    /// Implemented by each registered handler; the outcome it returns drives closeout and cache
    /// syncing.
    /// </summary>
    public interface IActionHandler
    {
        /// <summary>
        /// Process a queued action as requested by the platform
        /// </summary>
        /// <param name="actionInstance"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<ActionHandlerOutcome> HandleQueuedActionAsync(ActionInstance actionInstance, CancellationToken cancellationToken);
    }

    /// <summary>
    /// A handler for the action <typeparamref name="TAction"/>; the metadata extraction reads the
    /// action's input, output and failure types from it.
    /// </summary>
    public interface IActionHandler<TAction> : IActionHandler
    {
    }
}
