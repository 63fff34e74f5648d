using System.Text.Json.Nodes;

namespace Connector.Tests;

public class ActionProcessorJobTests
{
    private static readonly string[] Args = ["--IsLocal", "true", "--ServiceType", "ActionProcessor", "--ModuleId", "app-1", "--DataObjectUrl", "meal-planning", "--ActionUrl", "get-by-day"];
    private static readonly Dictionary<string, string> Queue = new() { ["PELNERIX__QueueName"] = "local" };

    [Fact]
    public void ClosesEachPlannedDayAsSuccessful()
    {
        using var api = ProgramRun.StartMealPlanApi(out var baseUrl);
        using var connector = Connector(baseUrl, null);

        connector.Run(Args, Queue);

        Assert.Equal(2, Count(connector.Output, "closed as Successful"));
        Assert.Contains("\"date\": 1590969600,\n  \"day\": \"Monday\"", connector.Output);
        Assert.Contains("\"title\": \"Tomato pasta bake\"", connector.Output);
        Assert.Contains("\"date\": 1591056000,\n  \"day\": \"Tuesday\"", connector.Output);
        Assert.Contains("Processing actions complete. 2 were handled", connector.Output);
    }

    [Fact]
    public void FailsAWrongHashAndSkipsAnIncompleteInput()
    {
        using var api = ProgramRun.StartMealPlanApi(out var baseUrl);
        using var connector = Connector(baseUrl, new JsonArray(
            new JsonObject { ["username"] = "local-user", ["date"] = "2020-06-01", ["hash"] = "wrong-hash" },
            new JsonObject { ["username"] = "local-user", ["date"] = "2020-06-01" }));

        connector.Run(Args, Queue);

        Assert.Contains("closed as Failed", connector.Output);
        Assert.Contains("\"code\": \"401\"", connector.Output);
        Assert.Contains("Skipping processing of action input at 'testSettings.app-1.data.meal-planning.get-by-day[1]'", connector.Output);
        Assert.Contains("Processing actions complete. 1 were handled", connector.Output);
    }

    private static ProgramRun Connector(string baseUrl, JsonArray? inputs)
    {
        var connector = ProgramRun.Connector();
        connector.EditJson("test-settings.json", s =>
        {
            s["testSettings"]!["connections"]![0]!["configuration"]!["baseUrl"] = baseUrl;
            if (inputs != null)
                s["testSettings"]!["app-1"]!["data"]!["meal-planning"]!["get-by-day"] = inputs;
        });
        return connector;
    }

    private static int Count(string text, string value) => text.Split(value).Length - 1;
}
