using System;
using System.Text.Json.Serialization;
using PELNERIX.Hosting.CacheWriter;

namespace PELNERIX.Hosting.Client.AppNetwork.Models
{
    /// <summary>
    /// All synced item responses from app network
    /// </summary>
    public class SyncedItemResponse
    {
        /// <summary>
        /// which operation did it perform? 'insert', 'update', 'delete'
        /// </summary>
        [JsonPropertyName("operation")]
        public string Operation { get; set; }

        /// <summary>
        /// the status of the operation, 'success' or 'error'
        /// </summary>
        [JsonPropertyName("status")]
        public string Status { get; set; }

        /// <summary>
        /// In case it was an update we need to know if there was an update to the cosmos record triggered that is already
        /// on the queue.
        /// If we do not have a change stream or change log that is detecting data changes, this will always be false.
        /// It will be false if the record itself within the cache had no changes based on the data sent over.
        /// </summary>
        [JsonPropertyName("cacheChangeOccurred")]
        public bool CacheChangeOccurred { get; set; }

        /// <summary>
        /// if there was an error we will expect more details as to why, otherwise null.
        /// </summary>
        [JsonPropertyName("error")]
        public SyncItemError Error { get; set; }

        /// <summary>
        /// Set whenever status == false.
        /// Identifies key fields for the record, useful for linking back to the sending system's records.
        /// </summary>
        [JsonPropertyName("keys")]
        public string[] Keys { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Error data for synced item responses from app network
    /// </summary>
    public class SyncItemError
    {
        /// <summary>
        /// The app network error code, available for categorizing errors/automated handling.
        /// </summary>
        [JsonPropertyName("code")]
        public int Code { get; set; }

        /// <summary>
        /// Human-friendly description of the error. Not safe to programmatically use for error categorization or
        /// automated handling.
        /// </summary>
        [JsonPropertyName("message")]
        public string Message { get; set; }

        /// <summary>
        /// For validation errors, this will return a list of all validation points that failed for the request.
        /// </summary>
        [JsonPropertyName("details")]
        public SyncItemErrorDetail[] Details { get; set; } = Array.Empty<SyncItemErrorDetail>();
    }

    /// <summary>
    /// for validation errors, this will return a list of all validation points that failed for the request.
    /// </summary>
    public class SyncItemErrorDetail
    {
        /// <summary>
        /// The specific field that a validation failed on, categorizing the error
        /// </summary>
        [JsonPropertyName("target")]
        public string Target { get; set; }

        /// <summary>
        /// The human friendly message of the failed validation, useful for display purposes.
        /// </summary>
        [JsonPropertyName("message")]
        public string Message { get; set; }
    }
}
