/*
 * Runs registered action handlers against actions fetched from the App Network and reports each
 * result back. A derived class registers handler types with RegisterHandlerForDataObjectAction.
 * RunAsync then reads the run configuration and picks one of three paths: polling queued actions
 * for each system interface, handling a given list of action instance IDs (RTAP v1), or dequeuing
 * one action at a time from an action path (RTAP v2). Each action is matched to exactly one
 * registered handler, which is resolved from the dependency container and run. The action is then
 * closed out, and closing out first pushes the outcome's cache changes to the App Network in
 * batches. The cancellation token, run config and schema-validation flag are instance fields
 * shared by all these methods.
 */
using PELNERIX.Hosting.Action.WebHook;
using PELNERIX.Hosting.CacheWriter;
using PELNERIX.Hosting.Client.AppNetwork;
using PELNERIX.Hosting.Client.AppNetwork.Models;
using PELNERIX.Hosting.SystemInterface;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using System.Text.Json;
using Galmeza.Connector.SDK.Abstraction.Hosting;

namespace PELNERIX.Hosting.Action;

/// <summary>
/// The constructor is protected, so only derived classes create this service and register its
/// handlers.
/// </summary>
public class ActionHandlerService : IConnectorService
{
    private readonly IHostContext _hostContext;
    private readonly IHostConnectionContext _hostConnectionContext;
    private readonly IAppNetworkClient _appNetworkClient;

    private readonly ILogger<ActionHandlerService> _logger;

    /// <summary>
    /// Set in RunAsync only when the run request carries ConfigurationJson. While it stays null,
    /// the queued-action path runs and HandleAction treats the run as non-RTAP.
    /// </summary>
    private ActionProcessorRunConfig _actionProcessorRunConfig;
    private readonly bool _useNewtonsoft;

    /// <summary>
    /// Reset to false at the start of every HandleAction. Only HandleQueuedActionAsync sets it to
    /// true, when the connection context is null. It is then passed to the closeout calls.
    /// </summary>
    private bool _skipSchemaValidation;

    /// <summary>
    /// Filled by registration before RunAsync. Each entry pairs a handler type, its config and its
    /// parsed ActionPath. Duplicates are not rejected here; an action that matches more than one
    /// entry is refused at dispatch.
    /// </summary>
    private List<ActionHandlerInfo> QueuedActionHandlers { get; } = new();

    private CancellationToken _cancellationToken;
    /// <summary>
    /// Cache sync operations are sent in chunks of this size. For example, 60 operations become
    /// three calls of 25, 25 and 10.
    /// </summary>
    private const int RecordReadBatchSize = 25;
    // Threshold when in this handler, since there is no sane way of knowing how big of a backlog we have
    private const int RtapActionsHandledThreshold = 50;

    /// <summary>
    /// useNewtonsoft is only stored and forwarded unchanged to the CloseoutAction and SyncChanges
    /// client calls.
    /// </summary>
    protected ActionHandlerService(IHostContext hostContext, IAppNetworkClient appNetworkClient, ILogger<ActionHandlerService> logger, IHostConnectionContext hostConnectionContext,
        bool useNewtonsoft = false)
    {
        _hostContext = hostContext;
        _appNetworkClient = appNetworkClient;
        _logger = logger;
        _useNewtonsoft = useNewtonsoft;
        _hostConnectionContext = hostConnectionContext;
    }

    /// <summary>
    /// The endpoint must be "partner/interface/version/dataObject/action", or the ActionPath
    /// constructor throws. A null config is ignored silently. T is only recorded as a Type; whether
    /// it implements IActionHandler is checked when an action is dispatched, not here.
    /// </summary>
    protected void RegisterHandlerForDataObjectAction<T>(string dataObjectActionEndpoint, IActionHandlerConfig config)
    {
        if (config == null)
        {
            return;
        }

        // Fallback if OperationOrigin is incorrect or not set
        if (!Enum.IsDefined(config.OperationOrigin))
        {
            config.OperationOrigin = OperationOrigin.InternalPlatform;
        }

        QueuedActionHandlers.Add(new ActionHandlerInfo(typeof(T), config, new ActionPath(dataObjectActionEndpoint)));
    }

    /// <summary>
    /// The chosen handler task is returned without being awaited. The catch below therefore only
    /// sees exceptions thrown synchronously: deserialization errors, an unsupported version, or
    /// anything raised before the first await of the chosen method. Later failures surface through
    /// the returned task.
    /// </summary>
    public Task RunAsync(CancellationToken cancellationToken)
    {
        // Kept in a field because every helper reads it instead of taking it as a parameter.
        _cancellationToken = cancellationToken;

        try
        {
            if (_hostContext.GetServiceRunRequest().ConfigurationJson != null)
            {
                // Deserialized without options, so the JsonPropertyName attributes decide which
                // keys bind. A literal JSON null yields a null config and falls through to the
                // queued-action path.
                _actionProcessorRunConfig = JsonSerializer.Deserialize<ActionProcessorRunConfig>(_hostContext.GetServiceRunRequest().ConfigurationJson);
            }

            // RunConfig error/version checking
            if (_actionProcessorRunConfig == null)
            {
                _logger.LogInformation("Starting action processor for any queued actions");
                return HandleActionsInActionQueueAsync();
            }

            if (!_actionProcessorRunConfig.IsRtap)
            {
                // Since isRtap is False, Fallback if no config, or config is not valid for an RTAP, run queued actions
                _logger.LogInformation("Starting action processor for any queued actions");
                return HandleActionsInActionQueueAsync();
            }

            _logger.LogInformation("Running as RTAP v{0} for action path {1}", _actionProcessorRunConfig.Version, _actionProcessorRunConfig.ActionPath);

            // v1 works from the explicit ActionInstanceIds list in the config; ActionPath is not
            // used there.
            if (_actionProcessorRunConfig.Version == 1)
            {
                return HandleActionsAsync();
            }

            // RTAP v2 just needs the action path, so everything after this point is v2
            if (_actionProcessorRunConfig.Version == 2)
            {
                return HandleRtapV2(_actionProcessorRunConfig.ActionPath);
            }

            // Any other version, for example 0 or 3, throws here. The catch logs it and returns a
            // completed task, so the run ends without processing anything.
            throw new ArgumentException($"RTAP version {_actionProcessorRunConfig.Version} not supported", nameof(_actionProcessorRunConfig.Version));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred during action processing");
            // The caller receives a successfully completed task even though processing failed.
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Dequeues and handles one instance per pass. The loop stops on cancellation, NoContent, a
    /// non-OK status, an unparsable body, or once the threshold is reached.
    /// </summary>
    private async Task HandleRtapV2(string actionPath)
    {
        int handledQueuedActionCount = 0;

        while (!_cancellationToken.IsCancellationRequested)
        {
            var dequeueResponse = await _appNetworkClient.GetNextActionInstance(actionPath, _hostContext.GetSubscriber().Id, _hostContext.GetServiceRunRequest().JobId, _cancellationToken).ConfigureAwait(false);

            if (dequeueResponse.StatusCode == global::System.Net.HttpStatusCode.NoContent)
            {
                // No content means the backlog is empty
                break;
            }

            if (dequeueResponse.StatusCode != global::System.Net.HttpStatusCode.OK)
            {
                _logger.LogError("Non successful ({StatusCode}) response while trying to dequeue action: {Content}", dequeueResponse.StatusCode, await dequeueResponse.Content.ReadAsStringAsync(_cancellationToken).ConfigureAwait(false));
                break;
            }

            // Case-insensitive binding lets DequeuedActionResponse match the response's property
            // names whatever their casing.
            var dequeuedAction = await dequeueResponse.Content.ReadFromJsonAsync<DequeuedActionResponse>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, _cancellationToken).ConfigureAwait(false);

            if (dequeuedAction == null)
            {
                _logger.LogError("Unexpected response structure returned from AppNetwork, unable to handle dequeued action");
                break;
            }

            await HandleAction(dequeuedAction.ActionInstanceId);
            // Incremented whatever HandleAction returned, so the threshold limits attempts, not
            // successes. Fifty dequeued actions end the run even if some of them failed.
            handledQueuedActionCount++;

            if (handledQueuedActionCount >= RtapActionsHandledThreshold)
            {
                // It's a bit arbitrary, but we must have some way to handle a large backlog... the first time the lambda is called there will be some overhead
                _logger.LogInformation("Service processing threshold ({0}) reached, exiting handler", RtapActionsHandledThreshold);
                break;
            }

        }

        _logger.LogInformation("Processing actions complete. {0} were handled successfully.", handledQueuedActionCount);
    }

    /// <summary>
    /// Processes the configured IDs in order and counts only those for which HandleAction returned
    /// true. The ?? [] covers an explicit "actionInstanceIds": null, which overrides the empty
    /// default.
    /// </summary>
    private async Task HandleActionsAsync()
    {
        int handledQueuedActionCount = 0;
        foreach (var actionInstanceId in _actionProcessorRunConfig?.ActionInstanceIds ?? [])
        {
            if (_cancellationToken.IsCancellationRequested)
            {
                break;
            }

            if (await HandleAction(actionInstanceId))
            {
                handledQueuedActionCount++;
            }
        }

        _logger.LogInformation("Processing actions complete. {HandledCount} were handled successfully", handledQueuedActionCount);
    }


    /// <summary>
    /// Fetches the instance by ID and processes it only while it is still Queued. Returns true only
    /// when one matching handler ran and the closeout succeeded. A failed fetch, another status,
    /// zero or several handlers, a wrong handler type, an exception or a failed closeout all return
    /// false.
    /// </summary>
    private async Task<bool> HandleAction(Guid actionInstanceId)
    {
        // Reset per action so a flag set for an earlier action does not carry over.
        _skipSchemaValidation = false;

        var queuedActionResponse = await _appNetworkClient.GetQueuedAction(actionInstanceId, _cancellationToken).ConfigureAwait(false);
        if (!queuedActionResponse.Successful || queuedActionResponse.Data == null)
        {
            _logger.LogError("Failed to get queued action from App Network ({0})", queuedActionResponse.StatusCode);
            return false;
        }

        if (queuedActionResponse.Data.Status == ActionStatus.Queued)
        {
            // In RTAP mode handlers match even when ProcessQueuedEvent is false; otherwise only
            // handlers that opted in match. Matching uses only the data object code and action
            // code. So "A/X/1/orders/create" and "B/Y/2/orders/create" both match an orders/create
            // action, and the next check then refuses it.
            var foundActionHandlers = QueuedActionHandlers.Where(h => (h.QueuedActionHandlerConfig.ProcessQueuedEvent || (_actionProcessorRunConfig?.IsRtap ?? false)) && h.DataObjectActionEndpoint.DataObjectCode == queuedActionResponse.Data.DataObjectCode && h.DataObjectActionEndpoint.ActionCode == queuedActionResponse.Data.ActionCode).ToArray();

            if (!foundActionHandlers.Any())
            {
                _logger.LogError("No handlers found to process action instance {ActionInstance} with action URL part {ActionUrlPart}", actionInstanceId, queuedActionResponse.Data.ActionCode);
                return false;
            }

            if (foundActionHandlers.Length > 1)
            {
                _logger.LogError("Multiple matching handlers found. The queued action {ActionInstance} ({DataObjectCode}/{ActionUrlPart}) will not be processed", queuedActionResponse.Data.Id, queuedActionResponse.Data.DataObjectCode, queuedActionResponse.Data.ActionCode);
                return false;
            }


            // Exactly one element remains after the two checks above, so Single returns it.
            var queuedActionHandlerInfo = foundActionHandlers.Single();

            // Checked at dispatch because registration accepts any T.
            if (!typeof(IActionHandler).IsAssignableFrom(queuedActionHandlerInfo.HandlerType))
            {
                _logger.LogError("Invalid configuration - handler type {HandleType} does not implement IQueuedActionHandler", queuedActionHandlerInfo.HandlerType.Name);
                return false;
            }

            // The interface code and version come from the registered handler's path; the partner
            // system comes from the fetched action.
            var actionInstance = ToActionInstance(queuedActionResponse.Data, queuedActionHandlerInfo.DataObjectActionEndpoint);


            ActionHandlerOutcome outcome;
            try
            {
                // Any exception from here lands in the catch, which closes the action as Failed
                // with a generic message. That includes an unresolved handler, a null outcome and
                // a null connection context.
                outcome = await HandleQueuedActionAsync(queuedActionHandlerInfo, actionInstance).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred when handling an action with ID {ActionInstance}", actionInstanceId);
                var failedForException = ActionHandlerOutcome.Failed(TextResult.Create("An unhandled exception occured while executing action handler. The action may not have been applied to the target system."));
                // Schema validation is skipped on this closeout only when the handler path set the
                // flag.
                var unhandledStatus = await CloseActionAsync(actionInstance, failedForException, queuedActionHandlerInfo.QueuedActionHandlerConfig.OperationOrigin, _skipSchemaValidation).ConfigureAwait(false);
                if (!unhandledStatus.Success)
                {
                    _logger.LogError("Failed ({StatusCode}) to close out action instance {ActionInstanceId}: {ResponseBody}", unhandledStatus.ResponseCode, actionInstance.Id, unhandledStatus.ResponseBody);
                }
                return false;
            }


            // On this path the flag is always false, because the only place that sets it throws
            // right afterwards.
            var status = await CloseActionAsync(actionInstance, outcome, queuedActionHandlerInfo.QueuedActionHandlerConfig.OperationOrigin, _skipSchemaValidation).ConfigureAwait(false);
            if (status.Success)
            {
                return true;
            }

            _logger.LogError("Action with ID {ActionInstance} failed to close ({StatusCode}). Message: {ResponseBody}", actionInstanceId, status.ResponseCode, status.ResponseBody);
        }
        else
        {
            // A status other than Queued is logged as a warning, not an error, and the action is
            // left untouched.
            _logger.LogWarning("Action with ID {ActionInstance} was not in a Queued state at the time of processing. Another Action Handler may have already processed this record", actionInstanceId);
        }

        return false;
    }


    /// <summary>
    /// Handlers with ProcessQueuedEvent are grouped by partner system, interface code and version.
    /// There is one GetQueuedActions call per group, and each returned action is matched within its
    /// group by data object and action code. Exceptions are logged and rethrown, which faults the
    /// task RunAsync returned.
    /// </summary>
    private async Task HandleActionsInActionQueueAsync()
    {
        try
        {

            int skippedQueuedActionCount = 0;
            int handledQueuedActionCount = 0;

            foreach (var actionHandlerGroup in QueuedActionHandlers.Where(x=>x.QueuedActionHandlerConfig != null && x.QueuedActionHandlerConfig.ProcessQueuedEvent)
                                                                    .GroupBy(h => new { h.DataObjectActionEndpoint.PartnerSystemCode, h.DataObjectActionEndpoint.SystemInterfaceCode, h.DataObjectActionEndpoint.SystemInterfaceVersion }))
            {
                if (_cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // For a registration "Sys/Iface/3/orders/create" the key is "Sys/Iface/3", shared
                // by every action registered on that interface version.
                var interfaceKey = $"{actionHandlerGroup.Key.PartnerSystemCode}/{actionHandlerGroup.Key.SystemInterfaceCode}/{actionHandlerGroup.Key.SystemInterfaceVersion}";
                var queuedActionsResponse = await _appNetworkClient.GetQueuedActions(_hostContext.GetSubscriber().UrlPart, interfaceKey, _cancellationToken).ConfigureAwait(false);
                if (!queuedActionsResponse.Successful || queuedActionsResponse.Data == null)
                {
                    _logger.LogError("Failed to get queued actions from App Network ({StatusCode})", queuedActionsResponse.StatusCode);
                    // Returning here abandons any remaining groups and skips the summary log.
                    return;
                }

                foreach (var queuedAction in queuedActionsResponse.Data.Data)
                {
                    if (_cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    var foundActionHandlers = actionHandlerGroup.Where(h => h.QueuedActionHandlerConfig.ProcessQueuedEvent && h.DataObjectActionEndpoint.DataObjectCode == queuedAction.DataObjectCode && h.DataObjectActionEndpoint.ActionCode == queuedAction.ActionCode).ToArray();

                    // Actions on the interface that no registered handler covers are counted as
                    // skipped rather than logged as errors.
                    if (!foundActionHandlers.Any())
                    {
                        // Unavailable, can't process. Just move on and process rest. Nothing we can do to resolve this on the Connector
                        skippedQueuedActionCount++;
                        continue;
                    }

                    if (foundActionHandlers.Length > 1)
                    {
                        _logger.LogError("Multiple matching handlers found. The queued action {ActionInstance} ({DataObjectCode}/{ActionUrlPart}) will not be processed", queuedAction.Id, queuedAction.DataObjectCode, queuedAction.ActionCode);
                        // Multiple matches are logged but not added to the skipped count.
                        continue;
                    }

                    var queuedActionHandlerInfo = foundActionHandlers.Single();

                    if (!typeof(IActionHandler).IsAssignableFrom(queuedActionHandlerInfo.HandlerType))
                    {
                        _logger.LogError("Invalid configuration - handler type {HandleType} does not implement IActionHandler", queuedActionHandlerInfo.HandlerType.Name);
                        continue;
                    }

                    var actionInstance = ToActionInstance(queuedAction, queuedActionHandlerInfo.DataObjectActionEndpoint);

                    ActionHandlerOutcome outcome;
                    try
                    {
                        outcome = await HandleQueuedActionAsync(queuedActionHandlerInfo, actionInstance).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "An error occurred when handling an action with ID {ActionInstance}", actionInstance.Id);
                        var failedForException = ActionHandlerOutcome.Failed(TextResult.Create("An unhandled exception occured while executing action handler. The action may not have been applied to the target system."));
                        var unhandledStatus = await CloseActionAsync(actionInstance, failedForException, queuedActionHandlerInfo.QueuedActionHandlerConfig.OperationOrigin, _skipSchemaValidation).ConfigureAwait(false);
                        if (!unhandledStatus.Success)
                        {
                            _logger.LogError("Failed ({StatusCode}) to close out action instance {ActionInstanceId}: {ResponseBody}", unhandledStatus.ResponseCode, actionInstance.Id, unhandledStatus.ResponseBody);
                        }
                        continue;
                    }

                    // The skip-validation argument is left out here, so this closeout uses the
                    // default of false.
                    var status = await CloseActionAsync(actionInstance, outcome, queuedActionHandlerInfo.QueuedActionHandlerConfig.OperationOrigin).ConfigureAwait(false);
                    if (status.Success)
                    {
                        handledQueuedActionCount++;
                    }
                    else
                    {
                        _logger.LogError("Action with ID {ActionInstance} failed to close ({StatusCode}). Message: {ResponseBody}", queuedAction.Id, status.ResponseCode, status.ResponseBody);
                    }
                }
            }

            _logger.LogInformation("Processing actions complete. {HandledCount} were handled. {SkippedCount} queued actions were skipped", handledQueuedActionCount, skippedQueuedActionCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "An error occurred during action processing");
            throw;
        }
    }

    /// <summary>
    /// A null connection context closes the action as failed here and then throws. The caller's
    /// catch then closes it a second time, also skipping schema validation.
    /// </summary>
    private async Task<ActionHandlerOutcome> HandleQueuedActionAsync(ActionHandlerInfo actionHandlerInfo, ActionInstance queuedAction)
    {
        if (_hostConnectionContext == null)
        {
            // In case of error while getting connection context, set this to true to prevent any possible bookkeeping
            // schema validation errors getting reported to Action Audit
            _skipSchemaValidation = true;

            // The connection context could not be hydrated. This is due to an error in sync service. Log and close out the action with a fail
            // status and appropriate error message
            var syncConnectionsFailure = ActionHandlerOutcome.Failed(TextResult.Create("Connection context is not resolved; no connections available to use."));

            var unhandledStatus = await CloseActionAsync(queuedAction, syncConnectionsFailure, actionHandlerInfo.QueuedActionHandlerConfig.OperationOrigin, _skipSchemaValidation).ConfigureAwait(false);
            if (!unhandledStatus.Success)
            {
                _logger.LogError("Failed ({StatusCode}) to close out action instance {ActionInstanceId}: {ResponseBody}", unhandledStatus.ResponseCode, queuedAction.Id, unhandledStatus.ResponseBody);
            }
            throw new InvalidOperationException("Connection context is not resolved; no connections available to use.");
        }

        // Resolved anew for each action from the host's dependency container using the registered
        // type. A null result throws, which makes the caller close the action as failed.
        var handler = (IActionHandler)_hostContext.GetDependencyContainer().GetService(actionHandlerInfo.HandlerType);
        if (handler == null)
        {
            throw new InvalidOperationException($"Handler ({actionHandlerInfo.HandlerType}) unable to be resolved while processing Action Instance ID {queuedAction.Id}.");
        }
        var outcome = await handler.HandleQueuedActionAsync(queuedAction, _cancellationToken).ConfigureAwait(false);

        // A null outcome is turned into an exception so the caller's failure closeout runs.
        if (outcome == null)
        {
            throw new InvalidOperationException($"Handler ({actionHandlerInfo.HandlerType}) returned null while processing Action Instance ID {queuedAction.Id}.");
        }

        return outcome;
    }

    /// <summary>
    /// Each key of CacheChanges is a data object path. Every "/data/" segment is replaced with "/",
    /// so "p/i/1/data/orders" becomes "p/i/1/orders". Paths are synced one after another, and the
    /// first one that throws stops the rest.
    /// </summary>
    private protected virtual async Task HandleCacheChanges(ActionHandlerOutcome outcome, OperationOrigin operationOrigin)
    {
        foreach (var (dataObjectPath, syncOperations) in outcome.CacheChanges)
        {
            await SyncCacheChanges(
                new DataObjectPath(dataObjectPath.Replace("/data/", "/")), // This change is temporary until /data/ is completely removed from and rhino calls
                syncOperations,
                operationOrigin).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Syncs cache changes first, then closes the action with the job ID as a string. Returns
    /// success, the HTTP status code and, only on failure, the response body.
    /// </summary>
    private async Task<(bool Success, int ResponseCode, string ResponseBody)> CloseActionAsync(
        ActionInstance actionInstance,
        ActionHandlerOutcome outcome,
        OperationOrigin operationOrigin,
        bool skipSchemaValidation = false)
    {
        // Collecting the actual data happens externally to this Service and happens during the run of the action handler,
        // we just that and send it to the cache writer now when closing the action
        try
        {
            // A cache sync failure is logged only, so the action is still closed out even when
            // some or all of its cache changes were not sent.
            await HandleCacheChanges(outcome, operationOrigin).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unhandled exception while syncing cache changes on action closeout: {0}", e.Message);
            // just log for now
        }

        var response = await _appNetworkClient.CloseoutAction(actionInstance.Id, outcome, _hostContext.GetServiceRunRequest().JobId.ToString(), _useNewtonsoft, skipSchemaValidation, _cancellationToken).ConfigureAwait(false);

        string responseBody;
        if (response.IsSuccessStatusCode)
        {
            _logger.LogInformation("Action with ID {ActionInstance} closed as {RequestStatus}", actionInstance.Id, outcome.Status);
            // The body is null on success; callers read it only when Success is false.
            return (true, (int)response.StatusCode, null);
        }

        try
        {
            responseBody = await response.Content.ReadAsStringAsync(_cancellationToken).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "An error occurred when getting the failed response body");
            // A placeholder keeps the caller's error log meaningful when the body cannot be read.
            responseBody = "<Error getting response>";
        }

        return (false, (int)response.StatusCode, responseBody);
    }

    /// <summary>
    /// Sends operations in batches of RecordReadBatchSize, one after another. A non-success status
    /// throws and stops later batches, while earlier batches stay sent. Record-level failures are
    /// only totalled in the summary and end in a warning.
    /// </summary>
    private protected async Task SyncCacheChanges(DataObjectPath dataPath, IEnumerable<SyncOperation> operations, OperationOrigin operationOrigin)
    {
        var summary = new CacheSyncSummary();

        foreach (var batch in operations.Batch(RecordReadBatchSize))
        {
            // Now call app network to sync all data taken from the data object
            var syncResponse = await _appNetworkClient.SyncChanges(_hostContext.GetSubscriber().UrlPart, dataPath, batch, operationOrigin, _useNewtonsoft, _cancellationToken).ConfigureAwait(false);

            if (!syncResponse.IsSuccessStatusCode)
            {

                var message = $"App Network returned a failed status code. Code:{syncResponse.StatusCode})";
                var unhandledException = new Exception(message);
                _logger.LogError(unhandledException, message);
                throw unhandledException;
            }

            await UpdateCacheChangeSummary(summary, syncResponse).ConfigureAwait(false);
        }

        if (summary.FailedDeletedRecords > 0 || summary.FailedInsertedRecords > 0 || summary.FailedUpdatedRecords > 0)
        {
            _logger.LogWarning("One or more data objects ({0}) failed to sync on action closeout", dataPath);
        }
    }

    private async Task UpdateCacheChangeSummary(CacheSyncSummary summary, HttpResponseMessage response)
    {
        // Stays null unless the status was successful and the body parsed as an array of sync
        // results; a null at this point throws below.
        SyncedItemResponse[] parsedItems = null;
        if (response.IsSuccessStatusCode)
        {
            parsedItems = await response.Content.ReadFromJsonAsync<SyncedItemResponse[]>(_cancellationToken).ConfigureAwait(false);
        }

        // If for some reason we were unable to parse the data return we still need to log some information
        if (parsedItems == null)
        {
            var unableToParse = new Exception(!response.IsSuccessStatusCode
                ? $"App Network returned a failed status code. Code:{response.StatusCode})"
                : "App Network returned an unknown response shape");

            _logger.LogError(unableToParse, "Response (Status Code '{0}') from App Network's sync endpoint could not be parsed", response.StatusCode);
            throw unableToParse;
        }

        foreach (var item in parsedItems)
        {
            summary.ProcessSyncItem(item, _logger);
        }
    }

    /// <summary>
    /// The queued action's Data is serialized back into a JSON string for InputJson. Codes and
    /// interface version come from the registered path, and fields such as Status and CreatedUtc
    /// keep their default values.
    /// </summary>
    private ActionInstance ToActionInstance(QueuedAction action, ActionPath actionPath)
    {
        return new ActionInstance
        {
            Id = action.Id,
            InputJson = JsonSerializer.Serialize(action.Data),
            SubscriberId = _hostContext.GetSubscriber().Id,
            DataObjectAction = new DataObjectAction
            {
                UrlPart = actionPath.ActionCode,
                DataObject = new DataObject
                {
                    UrlPart = actionPath.DataObjectCode,
                    SystemInterface = new SystemInterface.SystemInterface
                    {
                        Code = actionPath.SystemInterfaceCode,
                        Version = actionPath.SystemInterfaceVersion,
                        PartnerSystem = action.PartnerSystem
                    }
                }
            }
        };
    }
}
