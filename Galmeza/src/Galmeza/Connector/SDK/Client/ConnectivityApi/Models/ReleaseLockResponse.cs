/*
 * Release outcome flags ReleaseLock derives from the status code.
 */
namespace Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

public class ReleaseLockResponse
{
    public bool ReleaseSuccessful { get; set; }
    public bool IsLocked { get; set; }
}
