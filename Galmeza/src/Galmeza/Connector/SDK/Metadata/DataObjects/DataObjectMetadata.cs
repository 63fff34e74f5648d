/*
 * Describes a data object with its JSON schema, its keys and its actions.
 */
using System;
using System.Text.Json;
using Galmeza.Connector.SDK.Metadata.Actions;

namespace Galmeza.Connector.SDK.Metadata.DataObjects;

public class DataObjectMetadata
{
    private readonly string? _urlPart;
    public string Name { get; init; } = null!;

    public string UrlPart
    {
        get
        {
            // Falls back to Key when no url part was set.
            return _urlPart ?? Key;
        }

        init
        {
            _urlPart = value;
        }
    }
    public string Key { get; init; } = null!;
    public string Description { get; init; } = null!;
    public JsonDocument Schema { get; init; } = null!;
    /// <summary>
    /// Defaults to true, so an absent value still creates an endpoint.
    /// </summary>
    public bool CreateEndpoint { get; init; } = true;
    public DataObjectKeyMetadata[] Keys { get; init; } = Array.Empty<DataObjectKeyMetadata>();
    public ActionMetadata[] Actions { get; init; } = Array.Empty<ActionMetadata>();
}
