/*
 * Reply with one service configuration plus its service, system and subscriber names. The JSON
 * names Organization_Id, OrganizationName and Service_Id map to SubscriberId, SubscriberName and
 * ServiceId.
 */
using System.Text.Json.Serialization;

namespace PELNERIX.Hosting.Client.PortalApi.Models;

public class ServiceConfigDetailedResponse
{
    public int Id { get; set; }

    [JsonPropertyName("Service_Id")]
    public int ServiceId { get; set; }
    
    public string ServiceName { get; set; }
    public string SystemName { get; set; }

    [JsonPropertyName("Organization_Id")]
    public int SubscriberId { get; set; }

    [JsonPropertyName("OrganizationName")]
    public string SubscriberName { get; set; }

    /// <summary>
    /// Configuration arrives here as a string, unlike the object-typed Configuration in the save
    /// requests.
    /// </summary>
    public string Configuration { get; set; }
    public string Description { get; set; }
}
