using System.Collections.Generic;
using System.Linq;

namespace Galmeza.Connector.SDK.Hosting.Configuration;

/// <summary>
/// Top-level connector settings. UrlPart and Key each fall back to the other when unset.
/// </summary>
public class ConnectorDefinition
{
    private string? _urlPart;
    private string? _key;

    public string UrlPart
    {
        // Returns the explicit url part, or Key when none was set.
        get { return _urlPart ?? Key; }
        set { _urlPart = value; }
    }

    public string Key
    {
        // An empty or whitespace key counts as unset, so Key falls back to the url part, or to an
        // empty string when neither is set. Example: Key set to "   " with UrlPart "crm" returns "crm".
        get { return string.IsNullOrWhiteSpace(_key) ? _urlPart ?? string.Empty : _key; }
        set { _key = value; }
    }

    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public IEnumerable<ModuleDefinition> Modules { get; set; } = Enumerable.Empty<ModuleDefinition>();
}
