namespace PELNERIX.Hosting.Client.AppNetwork.Models
{
    /// <summary>
    /// A detected change based on submitted session change.
    /// </summary>
    public class DetectedChange
    {
        /// <summary>
        /// The key of used to look-up the change.
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// The result of the change.
        /// </summary>
        public string Result { get; set; }
    }
}
