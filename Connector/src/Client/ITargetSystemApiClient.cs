namespace Connector.Client;

/// <summary>
/// The calls the connector makes to the meal-planning API; <see cref="ApiClient"/> implements it as
/// a typed HTTP client whose requests pass through <see cref="ApiKeyAuthHandler"/>.
/// </summary>
public interface ITargetSystemApiClient
{
    /// <summary>
    /// Get data object by day
    /// </summary>
    Task<ApiResponse<T>> GetByDay<T>(string relativeUrl, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get collection of objects
    /// </summary>
    Task<ApiResponse<IEnumerable<T>>> GetMealPlanningTemplates<T>(CancellationToken cancellationToken = default);

    /// <summary>
    /// Check that the target system can be reached
    /// </summary>
    Task<ApiResponse> TestConnection(CancellationToken cancellationToken = default);
}
