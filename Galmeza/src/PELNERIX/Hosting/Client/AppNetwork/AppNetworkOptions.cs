/*
 * Settings for App Network clients; UseV2 routes data-object lookups through V2BaseUrl.
 */
namespace PELNERIX.Hosting.Client.AppNetwork
{
    public class AppNetworkOptions
    {
        public string BaseUrl { get; set; }
        public string ApiKey { get; set; }

        public string V2BaseUrl { get; set; }
        public bool UseV2 { get; set; }
    }
}
