using System.Text.Json;
using PELNERIX.Hosting.SystemInterface;

namespace PELNERIX.Hosting.Action
{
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
