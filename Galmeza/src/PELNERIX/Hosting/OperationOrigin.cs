using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Json.Schema.Generation;

namespace PELNERIX.Hosting
{
    /// <summary>
    /// The source of the operation
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public enum OperationOrigin
    {
        /// <summary>
        /// Operation originated by the partner app
        /// </summary>
        PartnerApp = 1,

        /// <summary>
        /// Operation originated by the internal platform
        /// </summary>
        InternalPlatform = 2
    }
}
