namespace PELNERIX.Hosting.Client.AppNetworkExplorer.Models;

/// <summary>
/// Explorer filter class.
/// </summary>
public class ExplorerFilter
{
    /// <summary>
    /// Gets or sets the data prefix.
    /// </summary>
    public string DataPrefix { get; set; }

    /// <summary>
    /// Gets or sets the name of the property.
    /// </summary>
    public string PropertyName { get; set; }

    /// <summary>
    /// Gets or sets the operator.
    /// </summary>
    public string Operator { get; set; }

    /// <summary>
    /// Gets or sets the value.
    /// </summary>
    public object Value { get; set; }
}
