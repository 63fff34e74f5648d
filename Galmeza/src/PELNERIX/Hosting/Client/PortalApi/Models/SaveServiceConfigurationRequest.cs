/*
 * Request body for saving a configuration, whose Configuration object is serialized under the
 * property name Schema.
 */
using System.Text.Json.Serialization;

namespace PELNERIX.Hosting.Client.PortalApi.Models;

public class SaveServiceConfigurationRequest
{
    public string Description { get; set; }
    
    [JsonPropertyName("Schema")]
    public object Configuration { get; set; }
}
