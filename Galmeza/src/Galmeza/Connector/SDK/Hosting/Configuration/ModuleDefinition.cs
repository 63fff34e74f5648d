/*
 * Module settings in which UrlPart and Key fall back to each other when unset.
 */
namespace Galmeza.Connector.SDK.Hosting.Configuration;

public class ModuleDefinition
{
    private string? _urlPart;
    public string? UrlPart
    {
        // For example, Key "sales" with no UrlPart gives UrlPart "sales"; with both unset, both
        // read as null despite Key's non-nullable type.
        get => this._urlPart ?? Key;
        set => _urlPart = value;
    }

    private string? _key;
    public string Key
    {
        get => string.IsNullOrWhiteSpace(_key) ? this._urlPart! : _key;
        set => _key = value;
    }
    
    public int Version { get; set; }

    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;
}
