/*
 * Request body pairing a configuration Id with an arbitrary Configuration object to save.
 */
namespace PELNERIX.Hosting.Client.PortalApi.Models;

public class SaveSystemConfigurationRequest
{
    public int Id { get; set; }
    public object Configuration { get; set; }
}
