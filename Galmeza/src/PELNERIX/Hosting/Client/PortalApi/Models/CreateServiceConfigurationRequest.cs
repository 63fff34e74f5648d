/*
 * Request body for creating a service configuration, with the ids sent under their wire names.
 */
using System.Text.Json.Serialization;

namespace PELNERIX.Hosting.Client.PortalApi.Models;

public class CreateServiceConfigurationRequest
{
    public string Description { get; set; }
    public string Configuration { get; set; }

    /// <summary>
    /// The subscriber id is serialized under the JSON name Organization_Id.
    /// </summary>
    [JsonPropertyName("Organization_Id")]
    public int SubscriberId { get; set; }

    [JsonPropertyName("Service_Id")]
    public int ServiceId { get; set; }
}
