/*
 * Holds the five parts that name a data object action: partner system, system interface code and
 * version, data object code and action code. It is built either from separate values or from one
 * slash-separated string, and ToString joins the parts back in that same order. The action handler
 * service groups and matches handlers by these parts.
 */
using System;

namespace PELNERIX.Hosting.Action;

public class ActionPath
{
    private const string ValueCantBeNull = "Value cannot be null or whitespace.";

    public string PartnerSystemCode { get; }
    public string SystemInterfaceCode { get; }
    public int SystemInterfaceVersion { get; }
    public string DataObjectCode { get; }
    public string ActionCode { get; }

    /// <summary>
    /// Partner system, interface and data object codes must be non-blank. The action code and
    /// version are stored without checks.
    /// </summary>
    public ActionPath(string partnerSystemCode, string interfaceCode, int interfaceVersion, string dataObjectCode, string actionCode)
    {
        if (string.IsNullOrWhiteSpace(partnerSystemCode))
        {
            throw new ArgumentException(ValueCantBeNull, nameof(partnerSystemCode));
        }

        if (string.IsNullOrWhiteSpace(interfaceCode))
        {
            throw new ArgumentException(ValueCantBeNull, nameof(interfaceCode));
        }

        if (string.IsNullOrWhiteSpace(dataObjectCode))
        {
            throw new ArgumentException(ValueCantBeNull, nameof(dataObjectCode));
        }

        PartnerSystemCode = partnerSystemCode;
        SystemInterfaceCode = interfaceCode;
        SystemInterfaceVersion = interfaceVersion;
        DataObjectCode = dataObjectCode;
        ActionCode = actionCode;
    }

    /// <summary>
    /// "Sys/Iface/3/orders/create" splits into five parts with version 3. "Sys/Iface/3/orders"
    /// (four parts) throws, and so does a trailing slash, because it adds an empty sixth part.
    /// </summary>
    public ActionPath(string dataObjectActionIdentifier)
    {
        if (string.IsNullOrWhiteSpace(dataObjectActionIdentifier))
        {
            throw new ArgumentException(ValueCantBeNull, nameof(dataObjectActionIdentifier));
        }

        var parts = dataObjectActionIdentifier.Split('/');
        if (parts.Length != 5)
        {
            throw new ArgumentException("Data Object Action identifier must be in the following format: partnerSystemCode/systemInterfaceCode/systemInterfaceVersion/dataObjectCode/actionCode", nameof(dataObjectActionIdentifier));
        }

        // int.TryParse rejects "v3" and "3.0" but accepts signed values such as "-1".
        if (!int.TryParse(parts[2], out var version))
        {
            throw new ArgumentException("Data Object Action identifier must be in the following format: partnerSystemCode/systemInterfaceCode/systemInterfaceVersion/dataObjectCode/actionCode. The version specified must be an integer.");
        }

        PartnerSystemCode = parts[0];
        SystemInterfaceCode = parts[1];
        SystemInterfaceVersion = version;
        DataObjectCode = parts[3];
        ActionCode = parts[4];
    }

    /// <summary>
    /// Gives back the string-constructor format, except that the version is normalised:
    /// "Sys/Iface/03/orders/create" round-trips as "Sys/Iface/3/orders/create".
    /// </summary>
    public override string ToString()
    {
        return $"{PartnerSystemCode}/{SystemInterfaceCode}/{SystemInterfaceVersion}/{DataObjectCode}/{ActionCode}";
    }
}
