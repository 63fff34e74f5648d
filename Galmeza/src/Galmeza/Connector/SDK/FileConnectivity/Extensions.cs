using System.Net;
using Microsoft.Extensions.Logging;

namespace Galmeza.Connector.SDK.FileConnectivity;

public static class Extensions
{
    /// <summary>
    /// We want to warn about file pointers that can't be properly resolved, most of the time
    /// this fails due to lack of access to the location, which we want to warn the developer about.
    /// </summary>
    public static void EnsureAuthorizedAccess(this HttpResponseMessage response, string location, ILogger logger)
    {
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            logger.LogError(
                "Unable to access {Location} ({StatusCode}). Location should be public when providing a location to resolve a file pointer from. If this is not possible then create file pointer using a stream of the content instead.",
                location, response.StatusCode);
            throw new UnauthorizedAccessException($"Unable to access {location}. Status code: {response.StatusCode}");
        }
    }
}
