using System.Text.Json.Nodes;

namespace Connector.Tests;

public class MetadataExtractionTests
{
    [Fact]
    public void WritesTheConnectorMetadata()
    {
        using var connector = ProgramRun.Connector().Run(["--ExtractConnectorMetadata", "true"]);

        Assert.Equal(0, connector.ExitCode);
        var metadata = JsonNode.Parse(File.ReadAllText(connector.PathOf("connector.json")))!;
        var connection = metadata["connectionDefinitions"]![0]!;
        Assert.Equal("apiKeyAuth", (string?)connection["key"]);
        Assert.Equal(["apiKey", "username"], connection["attributes"]!.AsArray().Select(a => (string?)a!["key"]));
        var module = metadata["modules"]![0]!;
        Assert.Equal(["ActionProcessor", "CacheWriter"], module["services"]!.AsArray().Select(s => (string?)s!["type"]).Order());
        var dataObject = module["dataObjects"]![0]!;
        Assert.Equal("meal-planning", (string?)dataObject["key"]);
        Assert.Equal("id", (string?)dataObject["keys"]![0]!["key"]);
        var action = dataObject["actions"]![0]!;
        Assert.Equal("get-by-day", (string?)action["key"]);
        Assert.NotNull(action["inputSchema"]!["properties"]!["hash"]);
        Assert.NotNull(action["outputSchema"]!["properties"]!["items"]);
        Assert.NotNull(action["failureSchema"]!["properties"]);
    }

    [Fact]
    public void ValidationOnlyWritesNothingAndAnUnknownModuleFails()
    {
        using var connector = ProgramRun.Connector();

        connector.Run(["--ExtractConnectorMetadata", "true", "--ExtractionValidationOnly", "true"]);
        Assert.Equal(0, connector.ExitCode);
        Assert.False(File.Exists(connector.PathOf("connector.json")));

        connector.EditJson("settings.json", settings => settings["modules"]![0]!["id"] = "app-2");
        connector.Run(["--ExtractConnectorMetadata", "true"]);
        Assert.Equal(1, connector.ExitCode);
        Assert.Contains("Module id app-1", connector.Output);
        Assert.False(File.Exists(connector.PathOf("connector.json")));
    }
}
