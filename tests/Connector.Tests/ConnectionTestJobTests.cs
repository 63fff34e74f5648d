namespace Connector.Tests;

public class ConnectionTestJobTests
{
    private static readonly Dictionary<string, string> Queue = new() { ["PELNERIX__QueueName"] = "local" };

    [Fact]
    public void ReportsSuccessAndAWrongApiKey()
    {
        using var api = ProgramRun.StartMealPlanApi(out var baseUrl);
        using var connector = ProgramRun.Connector();
        connector.EditJson("test-settings.json", s => s["testSettings"]!["connections"]![0]!["configuration"]!["baseUrl"] = baseUrl);

        connector.Run(["--IsLocal", "true", "--TestingConnection", "true"], Queue);
        Assert.Contains("Test connection details: The connection test was successful", connector.Output);

        connector.EditJson("test-settings.json", s => s["testSettings"]!["connections"]![0]!["configuration"]!["apiKey"] = "wrong-key");
        connector.Run(["--IsLocal", "true", "--TestingConnection", "true"], Queue);
        Assert.Contains("The connection test was not successful", connector.Output);
        Assert.Contains("Status Code: 401", connector.Output);
    }
}
