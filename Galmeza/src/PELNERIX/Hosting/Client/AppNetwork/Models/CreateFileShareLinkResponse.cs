using System;
using System.Text.Json.Serialization;

namespace PELNERIX.Hosting.Client.AppNetwork.Models
{
    /// <summary>
    /// A response from app network containing the shared link for the file.
    /// </summary>
    public class CreateFileShareLinkResponse
    {
        /// <summary>
        /// The id of the file.
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; }

        /// <summary>
        /// The shared link to access an AI Studio responsive file through a browser.
        /// </summary>
        [JsonPropertyName("link")]
        public string Link { get; set; }

        /// <summary>
        /// The date that the shared link expires on.
        /// </summary>
        [JsonPropertyName("expires")]
        public DateTime? Expires { get; set; }
    }
}
