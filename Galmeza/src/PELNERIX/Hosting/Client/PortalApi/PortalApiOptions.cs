/*
 * Holds the address string that PortalApiClient parses into its base address.
 */
namespace PELNERIX.Hosting.Client.PortalApi
{
    public class PortalApiOptions
    {
        public string BaseUrl { get; set; }
    }
}
