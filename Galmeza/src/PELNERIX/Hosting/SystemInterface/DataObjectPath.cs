namespace PELNERIX.Hosting.SystemInterface;

/// <summary>
/// Identifies one data object as partnerSystemCode/systemInterfaceCode/systemInterfaceVersion/dataObjectCode,
/// for example "ps/iface/2/orders"; the same path as <see cref="Action.ActionPath"/> without the action code.
/// </summary>
public class DataObjectPath
{
    private const string Format = "Data Object identifier must be in the following format: partnerSystemCode/systemInterfaceCode/systemInterfaceVersion/dataObjectCode";

    public string PartnerSystemCode { get; }
    public string SystemInterfaceCode { get; }
    public int SystemInterfaceVersion { get; }
    public string DataObjectCode { get; }

    public DataObjectPath(string dataObjectIdentifier)
    {
        if (string.IsNullOrWhiteSpace(dataObjectIdentifier))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(dataObjectIdentifier));
        }

        var parts = dataObjectIdentifier.Split('/');
        if (parts.Length != 4)
        {
            throw new ArgumentException(Format, nameof(dataObjectIdentifier));
        }

        if (!int.TryParse(parts[2], out var version))
        {
            throw new ArgumentException($"{Format}. The version specified must be an integer.", nameof(dataObjectIdentifier));
        }

        PartnerSystemCode = parts[0];
        SystemInterfaceCode = parts[1];
        SystemInterfaceVersion = version;
        DataObjectCode = parts[3];
    }

    public static explicit operator DataObjectPath(string dataObjectIdentifier) => new(dataObjectIdentifier);

    /// <summary>
    /// Rebuilds the four-part form accepted by the constructor.
    /// </summary>
    public override string ToString()
    {
        return $"{PartnerSystemCode}/{SystemInterfaceCode}/{SystemInterfaceVersion}/{DataObjectCode}";
    }
}
