namespace Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

/// <summary>
/// Defines the status of a connection test run
/// </summary>
public enum TestResult
{
    /// <summary>
    /// Queued is the state before a result arrives; Pass and Fail are final.
    /// </summary>
    Unknown = 0,
    Queued = 1,
    Pass = 2,
    Fail = 3
}
