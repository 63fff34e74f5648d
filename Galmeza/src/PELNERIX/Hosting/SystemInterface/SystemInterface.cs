namespace PELNERIX.Hosting.SystemInterface;

/// <summary>
/// A versioned interface (module) of a partner system.
/// </summary>
public class SystemInterface
{
    public string Code { get; set; }
    public int Version { get; set; }
    public Subscriber PartnerSystem { get; set; }
}
