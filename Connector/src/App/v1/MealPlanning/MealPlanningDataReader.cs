/*
 * Fetches every meal planning template from the target system API in one request and streams the
 * records to the cache writer; transport errors and non-success statuses are logged and then
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Connector.Client;
using PELNERIX.Hosting.Action;
using PELNERIX.Hosting.CacheWriter;
using Microsoft.Extensions.Logging;
using Galmeza.Connector.SDK.CacheWriter;

namespace Connector.App.v1.MealPlanning;

/// <summary>
/// Matches a JSON body holding records under templates; Templates defaults to an empty array when
/// the property is absent.
/// </summary>
public class TemplatesResponse<T> 
{
    [JsonPropertyName("templates")]
    public IEnumerable<T> Templates { get; init; } = Array.Empty<T>();
}

public class MealPlanningDataReader(ILogger<MealPlanningDataReader> logger, ITargetSystemApiClient apiClient) : TypedAsyncDataReaderBase<MealPlanningDataObject>
{
    public override async IAsyncEnumerable<MealPlanningDataObject> GetTypedDataAsync(
        DataObjectCacheWriteArguments dataObjectRunArguments,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        ApiResponse<IEnumerable<MealPlanningDataObject>> result;
        try
        {
            result = await apiClient.GetMealPlanningTemplates<MealPlanningDataObject>(cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            // Logged, then rethrown with bare throw so the original stack trace survives.
            logger.LogError(e, "Exception while making a read request to data object 'MealPlanningDataObject'");
            throw;
        }

        // A non-success status becomes an exception carrying the status code rather than an empty
        // read.
        if (!result.IsSuccessful)
        {
            logger.LogError("Failed to retrieve records for 'MealPlanningDataObject'. API StatusCode: {StatusCode}", result.StatusCode);
            throw new Exception($"Failed to retrieve records for 'MealPlanningDataObject'. API StatusCode: {result.StatusCode}");
        }

        // Null or empty data ends the sequence with no records; it is not treated as an error.
        if (result.Data == null || !result.Data.Any()) { yield break; }
        
        foreach (var dataObject in result.Data) { yield return dataObject; }
    }
}
