namespace Galmeza.Connector.SDK.Client.ConnectionDefinitions.Attributes;

/// <summary>
/// Marks a class as a connection definition. Only one is allowed per class, and it supplies the
/// title and description shown to the end user.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class ConnectionDefinitionAttribute(string title, string description) : Attribute
{
    /// <summary>
    /// Title of the Connection Definition to show to the end user
    /// </summary>
    public string Title { get; init; } = title;

    /// <summary>
    /// Description of the Connection Definition to show to the end user
    /// </summary>
    public string Description { get; init; } = description;
}
