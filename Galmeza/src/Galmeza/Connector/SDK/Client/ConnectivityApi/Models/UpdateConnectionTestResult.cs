/*
 * Body PUT by UpdateConnectionTest: a test result and its details.
 */
namespace Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

public class UpdateConnectionTestResult
{
    public TestResult Result { get; set; }
    public string Details { get; set; } = string.Empty;
}
