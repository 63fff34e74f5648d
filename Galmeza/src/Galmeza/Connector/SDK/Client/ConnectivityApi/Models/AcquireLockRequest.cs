/*
 * Request body for AcquireLock: lock key and credential hash.
 */
namespace Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

public class AcquireLockRequest
{
    public string? LockKey { get; set; }
    public string? ServerCredentialHash { get; set; }
}
