using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;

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
}
