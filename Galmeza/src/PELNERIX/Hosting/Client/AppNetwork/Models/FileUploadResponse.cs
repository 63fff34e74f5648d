using System.Text.Json.Serialization;

namespace PELNERIX.Hosting.Client.AppNetwork.Models
{
    /// <summary>
    /// A response from app network after uploading a file with the necessary properties to use in app network workflow required properties.
    /// </summary>
    public class FileUploadResponse
    {
        /// <summary>
        /// The system-generated unique identifier given to the file once it has been uploaded to app network.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// The description of the file in app network.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The name of the file in app network.
        /// </summary>
        [JsonPropertyName("filename")]
        public string Filename { get; set; }

        /// <summary>
        /// The url to download the file hosted in app network.
        /// </summary>
        public string Url { get; set; }
    }
}
