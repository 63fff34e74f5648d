/*
 * Describes a data object key by the property names it covers and whether it is primary.
 */
using System;

namespace Galmeza.Connector.SDK.Metadata.DataObjects;

public class DataObjectKeyMetadata
{
    private readonly string? _urlPart;
    public string Key { get; init; } = null!;

    public string UrlPart
    {
        get
        {
            // Without a url part, this returns Key.
            return _urlPart ?? Key;
        }

        init
        {
            _urlPart = value;
        }
    }
    public string[] PropertyNames { get; init; } = Array.Empty<string>();
    public bool IsPrimary { get; init; }
}
