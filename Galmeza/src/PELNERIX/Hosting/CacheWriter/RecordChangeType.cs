/*
 * Classifies a record change with explicit values 0 to 3; Unchanged is the zero default.
 */
using System.Diagnostics.CodeAnalysis;

namespace PELNERIX.Hosting.CacheWriter
{
    /// <summary>
    /// The type of change
    /// </summary>
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public enum RecordChangeType
    {
        Unchanged = 0,

        Created = 1,

        Updated = 2,

        Deleted = 3
    }
}
