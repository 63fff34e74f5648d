using System.ComponentModel;

namespace Galmeza.Connector.SDK.Client.ConnectionDefinitions.Attributes;

/// <summary>
/// Attribute to signal that this property is part of the connection configuration data. Used in combination with <seealso cref="ConnectionDefinitionAttribute"/>
/// </summary>
/// <param name="title"></param>
/// <param name="description"></param>
/// <param name="isRequired"></param>
/// <param name="isSensitive"></param>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public class ConnectionPropertyAttribute(string title = "", string description = "", bool isRequired = true, bool isSensitive = true) : Attribute
{

    /// <summary>
    /// Title of the configuration property to show to the end user. Defaults to the property name
    /// </summary>
    public string Title { get; init; } = title;

    /// <summary>
    /// Description of the configuration property to show to the end user
    /// </summary>
    public string Description { get; init; } = description;

    /// <summary>
    /// Specifies whether the property is required in the connection configuration or is optional
    /// </summary>
    public bool IsRequired { get; init; } = isRequired;

    /// <summary>
    /// Specifies whether the property is considered sensitive data and requires protection. If <seealso langword="true" /> the property will be masked in the UI and protected at rest in the Connector Connectivity database.
    /// </summary>
    public bool IsSensitive { get; init; } = isSensitive;
}
