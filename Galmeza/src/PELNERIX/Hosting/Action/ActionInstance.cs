using System;
using PELNERIX.Hosting.SystemInterface;

namespace PELNERIX.Hosting.Action
{
    /// <summary>
    /// Represents a queued action.
    /// </summary>
    public class ActionInstance
    {
        /// <summary>
        /// The ID of the action instance.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The Subscriber that the action is for.
        /// </summary>
        public Subscriber Subscriber { get; set; }

        /// <summary>
        /// The ID of the subscriber that the action is for.
        /// </summary>
        public int SubscriberId { get; set; }

        /// <summary>
        /// The ID of the data object action that this instance was created from.
        /// </summary>
        public int DataObjectActionId { get; set; }

        /// <summary>
        /// The data object action that this instance is based on.
        /// </summary>
        public DataObjectAction DataObjectAction { get; set; }

        /// <summary>
        /// The status of the action.
        /// </summary>
        public ActionStatus Status { get; set; }

        /// <summary>
        /// The inputted JSON the action must handle.
        /// </summary>
        public string InputJson { get; set; }

        /// <summary>
        /// The outputted JSON the action generated, if it was processed.
        /// </summary>
        public string OutputJson { get; set; }

        /// <summary>
        /// When the action instance was created.
        /// </summary>
        public DateTime CreatedUtc { get; set; }

        /// <summary>
        /// When the action instance was last modified.
        /// </summary>
        public DateTime ModifiedUtc { get; set; }

        /// <summary>
        /// The context json containing information about initiating host and runtime environment.
        /// </summary>
        public string ContextJson { get; set; }
    }
}
