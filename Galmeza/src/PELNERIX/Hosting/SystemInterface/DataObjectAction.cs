namespace PELNERIX.Hosting.SystemInterface;

/// <summary>
/// An action of a data object, such as "get-by-day".
/// </summary>
public class DataObjectAction
{
    public string UrlPart { get; set; }
    public DataObject DataObject { get; set; }
}
