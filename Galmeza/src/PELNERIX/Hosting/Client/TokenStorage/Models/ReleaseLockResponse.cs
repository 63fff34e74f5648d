/*
 * Result of a release: whether it succeeded, plus a lock flag.
 */
namespace PELNERIX.Hosting.Client.TokenStorage.Models
{
    public class ReleaseLockResponse
    {
        public bool ReleaseSuccessful { get; set; }
        public bool IsLocked { get; set; }
    }
}
