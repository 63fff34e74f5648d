namespace PELNERIX.Hosting.SystemInterface;

/// <summary>
/// A data object of a system interface, such as "meal-planning".
/// </summary>
public class DataObject
{
    public int Id { get; set; }
    public string UrlPart { get; set; }
    public SystemInterface SystemInterface { get; set; }
}
