/*
 * Request body naming the key of the lock to release.
 */
namespace PELNERIX.Hosting.Client.TokenStorage.Models
{
    public class ReleaseLockRequest
    {
        public string LockKey { get; set; }
    }
}
