/*
 * Handles a queued action that fetches one day of a user's meal plan from the target system and
 * records it as a cache upsert. The input JSON is deserialized, and the day is requested through
 * the API client with username, date and hash in the URL. A successful body becomes both the
 * action's output and a single Upsert operation for the MealPlanningDataObject cache. An
 * unreadable input, an unsuccessful or empty response, an ApiException or an HttpRequestException
 * each becomes a Failed outcome with one error sourced to this handler.
 */
using Connector.Client;
using PELNERIX.Hosting.Action;
using PELNERIX.Hosting.CacheWriter;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Galmeza.Connector.SDK;
using Galmeza.Connector.SDK.Action;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Client;

namespace Connector.App.v1.MealPlanning.GetByDay;
public class GetByDayMealPlanningHandler(ILogger<GetByDayMealPlanningHandler> logger, ITargetSystemApiClient apiClient) : IActionHandler<GetByDayMealPlanningAction>
{
    private readonly ILogger<GetByDayMealPlanningHandler> _logger = logger;
    private readonly ITargetSystemApiClient _apiClient = apiClient;

    public async Task<ActionHandlerOutcome> HandleQueuedActionAsync(ActionInstance actionInstance, CancellationToken cancellationToken)
    {
        // A literal JSON null deserializes to null and takes the 400 branch below; this step runs
        // before the try block.
        var input = JsonSerializer.Deserialize<GetByDayMealPlanningActionInput>(actionInstance.InputJson);
        if (input is null)
        {
            return ActionHandlerOutcome.Failed(new StandardActionFailure
            {
                Code = "400",
                Errors =
                [
                    new Error
                    {
                        Source = [nameof(GetByDayMealPlanningHandler)],
                        Text = "Invalid or empty input JSON: unable to deserialize GetByDayMealPlanningActionInput."
                    }
                ]
            });
        }

        try
        {
       
            // The input values are interpolated without encoding. For example, username u1, date d
            // and hash h give "mealplanner/u1/day/d?hash=h".
            var response = await _apiClient.GetByDay<GetByDayMealPlanningActionOutput>(
                    $"mealplanner/{input.Username}/day/{input.Date}?hash={input.Hash}"
                , cancellationToken).ConfigureAwait(false);

            if (!response.IsSuccessful || response.Data is null)
            {
                return ActionHandlerOutcome.Failed(new StandardActionFailure
                {
                    Code = response.StatusCode.ToString(),
                    Errors =
                    [
                          new Error
                          {
                              // The raw body is used as the error text only when the stream is
                              // non-null, still at position 0 and non-empty; any other case gets
                              // the generic message.
                              Source = [nameof(GetByDayMealPlanningHandler)],
                              Text = response.RawResult is not null && response.RawResult.Position == 0 && response.RawResult.Length > 0 ? await new StreamReader(response.RawResult).ReadToEndAsync(cancellationToken) : "Request to target system failed"
                          }
                    ]
                });
            }
            var operations = new List<SyncOperation>();
            // The key comes from the response's date field, so the same day resolves to the same
            // key and a repeat fetch upserts over the earlier entry.
            var keyResolver = new DefaultDataObjectKey("date", true);
            var key = keyResolver.BuildKeyResolver()(response.Data);
           
            // The operation name is the enum member's text, "Upsert", paired with the resolver's
            // urlPart and keyParts.
            operations.Add(SyncOperation.CreateSyncOperation(Galmeza.Connector.SDK.Client.AppNetwork.UpdateOperation.Upsert.ToString(), key.urlPart, key.keyParts, response.Data));

                   var resultList = new List<CacheSyncCollection>
            {
                new()
                {
                    DataObjectType = typeof(MealPlanningDataObject),
                    CacheChanges = [.. operations]
                }
            };

            // The same response.Data object is both the action result and the payload of the cache
            // change.
            return ActionHandlerOutcome.Successful(response.Data, resultList);
        }
        catch (ApiException exception)
        {
            // ApiClient throws on any status other than 200, so a refused request ends here; its
            // status code becomes the failure code.
            return ActionHandlerOutcome.Failed(new StandardActionFailure
            {
                Code = exception.StatusCode.ToString(),
                Errors =
                    [
                        new Error { Source = [nameof(GetByDayMealPlanningHandler)], Text = "Request to target system failed" }
                    ]
                });
        }
        catch (HttpRequestException exception)
        {
            // When the exception carries a Source, it is listed after the handler name.
            List<string> errorSource = new() { nameof(GetByDayMealPlanningHandler) };
            if (!string.IsNullOrEmpty(exception.Source))
                errorSource.Add(exception.Source);

            // StatusCode is null when no HTTP response was received, so such failures are reported
            // as "500".
            return ActionHandlerOutcome.Failed(new StandardActionFailure
            {
                Code = exception.StatusCode?.ToString() ?? "500",
                Errors =
                    [
                        new Error { Source = [.. errorSource], Text = exception.Message }
                    ]
                });
        }
    }
}
