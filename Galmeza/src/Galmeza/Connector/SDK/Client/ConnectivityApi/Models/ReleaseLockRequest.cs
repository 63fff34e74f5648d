/*
 * Request body for ReleaseLock, naming the lock key released.
 */
namespace Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

public class ReleaseLockRequest
{
    public string? LockKey { get; set; }
}
