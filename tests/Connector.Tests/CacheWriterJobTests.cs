using Microsoft.Data.Sqlite;

namespace Connector.Tests;

public class CacheWriterJobTests
{
    private static readonly string[] Args = ["--IsLocal", "true", "--ServiceType", "CacheWriter", "--ModuleId", "app-1"];

    [Fact]
    public void CachesNewChangedAndDeletedTemplates()
    {
        using var api = ProgramRun.StartMealPlanApi(out var baseUrl);
        using var connector = ProgramRun.Connector();
        connector.EditJson("test-settings.json", s => s["testSettings"]!["connections"]![0]!["configuration"]!["baseUrl"] = baseUrl);
        var environment = new Dictionary<string, string>
        {
            ["PELNERIX__QueueName"] = "local",
            ["CHANGE_DETECTION_DB_LOCATION"] = connector.PathOf("cd")
        };

        connector.Run(Args, environment);
        Assert.Contains("3 new records, 0 updated records, 0 unchanged records, and 0 deleted records", connector.Output);
        Assert.Contains("Inserts: 3 successful", connector.Output);
        Assert.Equal(["Quick lunches", "Vegetarian week", "Weekday dinners"], CachedNames(connector));

        connector.Run(Args, environment);
        Assert.Contains("0 new records, 0 updated records, 3 unchanged records, and 0 deleted records", connector.Output);
        Assert.Contains("Inserts: 0 successful, 0 no change, 0 failed", connector.Output);

        api.EditJson("data.json", data =>
        {
            var templates = data["users"]![0]!["templates"]!.AsArray();
            templates[0]!["name"] = "Weeknight dinners";
            templates.RemoveAt(2);
        });
        connector.Run(Args, environment);
        Assert.Contains("0 new records, 1 updated records, 1 unchanged records, and 1 deleted records", connector.Output);
        Assert.Contains("Updates: 1 successful", connector.Output);
        Assert.Contains("Deletes: 1 successful", connector.Output);
        Assert.Equal(["Vegetarian week", "Weeknight dinners"], CachedNames(connector));
    }

    [Fact]
    public void AFailingApiEndsTheRunWithTheErrorAndNoRecords()
    {
        using var api = ProgramRun.StartMealPlanApi(out var baseUrl);
        using var connector = ProgramRun.Connector();
        connector.EditJson("test-settings.json", s =>
        {
            var configuration = s["testSettings"]!["connections"]![0]!["configuration"]!;
            configuration["baseUrl"] = baseUrl;
            configuration["apiKey"] = "wrong-key";
        });

        connector.Run(Args, new Dictionary<string, string>
        {
            ["PELNERIX__QueueName"] = "local",
            ["CHANGE_DETECTION_DB_LOCATION"] = connector.PathOf("cd")
        });

        Assert.Contains("ApiException", connector.Output);
        Assert.Empty(CachedNames(connector));
    }

    private static List<string> CachedNames(ProgramRun connector)
    {
        var database = connector.PathOf("databases/00000000-0000-0000-0000-000000000000.db");
        if (!File.Exists(database))
            return [];
        using var connection = new SqliteConnection($"Data Source={database};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT json_extract(Data, '$.name') FROM records ORDER BY 1";
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read())
            names.Add(reader.GetString(0));
        return names;
    }
}
