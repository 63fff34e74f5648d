using Polly;
using Polly.Extensions.Http;

namespace PELNERIX.Hosting.Client;

/// <summary>
/// Polly policies for the typed HTTP clients.
/// </summary>
public static class HttpPolicyFactory
{
    /// <summary>
    /// Retries transient failures (network errors, 5xx, 408) and 429, waiting 2, 4, 8… seconds.
    /// </summary>
    public static IAsyncPolicy<HttpResponseMessage> CreateRetryPolicy(int retryCount)
    {
        return HttpPolicyExtensions
            .HandleTransientHttpError()
            .OrResult(response => response.StatusCode == global::System.Net.HttpStatusCode.TooManyRequests)
            .WaitAndRetryAsync(retryCount, attempt => TimeSpan.FromSeconds(Math.Pow(2, attempt)));
    }

    /// <summary>
    /// Cancels a single attempt that takes longer than <paramref name="seconds"/>.
    /// </summary>
    public static IAsyncPolicy<HttpResponseMessage> CreateTimeoutPolicy(int seconds)
    {
        return Policy.TimeoutAsync<HttpResponseMessage>(seconds);
    }
}
