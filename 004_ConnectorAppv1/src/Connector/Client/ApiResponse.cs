using System.IO;

namespace Connector.Client
{
    /// <summary>
    /// Represents a response from the Spoonacular API, including success status, status code, and content.
    /// </summary>
    public class ApiResponse
    {
        /// <summary>
        /// Readers check IsSuccessful before touching Data, and StatusCode is kept so a failure can
        /// be logged.
        /// </summary>
        public bool IsSuccessful { get; init; }
        public int StatusCode { get; init; }
        public Stream? RawResult { get; init; }
    }

    /// <summary>
    /// Represents a response from the Spoonacular API with a strongly-typed result.
    /// </summary>
    /// <typeparam name="TResult">The type of the result expected from the API response.</typeparam>
    public class ApiResponse<TResult> : ApiResponse
    {
        /// <summary>
        /// Data is nullable and may be null even on success.
        /// </summary>
        public TResult? Data { get; init; }
    }
}
