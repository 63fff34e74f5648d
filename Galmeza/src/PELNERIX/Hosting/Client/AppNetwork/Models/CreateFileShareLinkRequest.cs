using System;
using System.Text.Json.Serialization;

namespace PELNERIX.Hosting.Client.AppNetwork.Models
{
    /// <summary>
    /// A request to create a shared link for a file based on file id.
    /// </summary>
    public class CreateFileShareLinkRequest
    {
        /// <summary>
        /// The date and time the shared link should expire. Default value is 3 days from the current date.
        /// </summary>
        [JsonPropertyName("expires")]
        public DateTime? Expires { get; set; }
    }
}
