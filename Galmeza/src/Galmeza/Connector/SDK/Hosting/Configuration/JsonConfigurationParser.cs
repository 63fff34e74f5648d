/*
 * Loads the connector definition from settings.json in the application base directory, throwing
 * FileNotFoundException when the file is absent.
 */
using System.Text.Json;

namespace Galmeza.Connector.SDK.Hosting.Configuration;

public class JsonConfigurationParser : IConfigurationParser
{
    public ConnectorDefinition? ParseConfiguration()
    {
        var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");

        if (!File.Exists(path))
        {
            throw new FileNotFoundException(path);
        }
        var json = File.ReadAllText(path);
        
        // Property names match case-insensitively, and a JSON literal null yields a null result.
        return JsonSerializer.Deserialize<ConnectorDefinition>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        });
    }
}
