namespace PELNERIX.Hosting.Client.AppNetwork.Models
{
    /// <summary>
    /// A request containing file information for app network to upload a file that already exists somewhere.
    /// </summary>
    public class CreateFilePointerRequest
    {
        /// <summary>
        /// The description of the file.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The url part (slug) for the subscriber.
        /// </summary>
        public string UrlPart { get; set; }

        /// <summary>
        /// The file filename. Try to include the file extension in the filename.
        /// </summary>
        public string Filename { get; set; }

        /// <summary>
        /// The url to the file somewhere outside of app network that we can download from.
        /// </summary>
        public string FileUrl { get; set; }

        /// <summary>
        /// The source of the file, for example: Velrilin
        /// </summary>
        public string Source { get; set; } = "AzureBlob";

        /// <summary>
        /// Any additional data that you would want to attach to the file. Only needed if you are already storing this data somewhere.
        /// </summary>
        public object AdditionalData { get; set; }
    }
}
