/*
 * Subscriber (workspace) record with one derived property.
 */
using System;

namespace PELNERIX.Hosting;

public class Subscriber
{
    private string _urlPart;
    public int Id { get; set; }
    public string Name { get; set; }

    /// <summary>
    /// Falls back to the Id as text while unset or set to null; e.g. Id 42 with no UrlPart gives
    /// "42".
    /// </summary>
    public string UrlPart
    {
        get => _urlPart ?? Id.ToString();
        set => _urlPart = value;
    }

    public Guid OrganizationKey { get; set; }
    public Guid CosmosDbPartitionKey { get; set; }
    public string AccountName { get; set; }
    public string DisplayName { get; set; }
}
