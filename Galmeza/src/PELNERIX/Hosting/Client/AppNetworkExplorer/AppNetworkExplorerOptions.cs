/*
 * Holds one setting, BaseUrl, with no default or validation.
 */
namespace PELNERIX.Hosting.Client.AppNetworkExplorer;

public class AppNetworkExplorerOptions
{
    public string BaseUrl { get; set; }
}
