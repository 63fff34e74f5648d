/*
 * Holds the file API base URL; it defaults to null until an initializer sets it.
 */
namespace Galmeza.Connector.SDK.Client.FileApi;

public class FileApiOptions
{
    public string BaseUrl { get; init; } = null!;
}
