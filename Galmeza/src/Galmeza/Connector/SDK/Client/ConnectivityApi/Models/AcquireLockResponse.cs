/*
 * Lock outcome flags AcquireLock derives from the status code.
 */
namespace Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

public class AcquireLockResponse
{
    public bool LockSuccessful { get; set; }
    public bool IsLocked { get; set; }
}
