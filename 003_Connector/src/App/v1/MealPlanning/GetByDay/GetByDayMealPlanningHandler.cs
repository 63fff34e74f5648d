using Connector.Client;
using PELNERIX.Hosting.Action;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Galmeza.Connector.SDK.Action;

namespace Connector.App.v1.MealPlanning.GetByDay
{
    /// <summary>
    /// An IActionHandler that can handle actions of type GetByDayMealPlanningAction.
    /// </summary>
    public class GetByDayMealPlanningHandler
        : IActionHandler<GetByDayMealPlanningAction>
    {
        /// <inheritdoc/>
        public async Task<ActionHandlerOutcome> HandleQueuedActionAsync(ActionInstance actionInstance, CancellationToken cancellationToken)
        {
            // The input date is passed straight to the client call, so any format checking happens
            // there or in the input type.
            var response = await actionInstance
                .GetConnector<ApiConnector>()
                .MealPlanning_GetByDay_V1Async(
                    actionInstance.GetInputAs<GetByDayMealPlanningActionInput>().Date)
                .ConfigureAwait(false);

            // This is an example of a success result. For any more advanced response checking, please see our Connector Manual.
            if (response.StatusCode == System.Net.HttpStatusCode.OK)
                return ActionHandlerOutcome.Success(response.Result);

            // The raw reply body becomes the error details, so callers see the service's own
            // message for any non-OK status.
            var error = new Error
            {
                Type = response.StatusCode.ToString(),
                Details = await response.Raw.Content.ReadAsStringAsync()
            };

            // This is an example of a failure result where the action can be retried.
            if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                return ActionHandlerOutcome.Failure(new StandardActionFailure
                {
                    Error = error,
                    RetryAfter = default,
                    RetryStrategy = RetryStrategy.ExponentialBackoff
                });

            // This is an example of a failure result where the action cannot be retried.
            return ActionHandlerOutcome.Failure(new StandardActionFailure
            {
                Error = error
            });
        }
    }
}
