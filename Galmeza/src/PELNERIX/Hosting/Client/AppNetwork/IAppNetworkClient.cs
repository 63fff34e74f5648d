using System.Text.Json;
using PELNERIX.Hosting.Action;
using PELNERIX.Hosting.CacheWriter;
using PELNERIX.Hosting.Client.AppNetwork.Models;
using PELNERIX.Hosting.SystemInterface;

namespace PELNERIX.Hosting.Client.AppNetwork;

/// <summary>
///     A client for the AppNetwork API.  This is a singleton and is used/initialized by the host for both the Job and
///     Connector .
/// </summary>
public interface IAppNetworkClient
{
    /// <summary>
    /// Update data object that has already been loaded into the cache.  
    /// </summary>
    /// <param name="subscriberUrlPart">The subscriber's part of the url path</param>
    /// <param name="dataObjectPath">The data object's path segment</param>
    /// <param name="cosmosId">The cosmos' unique identifier of the data object that will be updated</param>
    /// <param name="payload">The payload to update the data object</param>
    /// <param name="useNewtonsoft">Should the client use NewtonSoft.JSON to serialize the payload into the HttpContent</param>
    /// <param name="cancellationToken">A cancellation token for canceling the operation</param>
    /// <returns></returns>
    Task<HttpResponseMessage> UpdateCacheRecord(string subscriberUrlPart, string dataObjectPath, Guid cosmosId, object payload, bool useNewtonsoft = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update data object that has already been loaded into the cache.  
    /// </summary>
    /// <param name="subscriberUrlPart">The subscriber's part of the url path</param>
    /// <param name="dataObjectPath">The data object's path segment</param>
    /// <param name="key">The field name to use to find the existing data object in the cache</param>
    /// <param name="keyValue">The searched-for value for the data object in the cache</param>
    /// <param name="payload">The payload to update the data object</param>
    /// <param name="cancellationToken">A cancellation token for canceling the operation</param>
    /// <param name="useNewtonsoft">Should the client use NewtonSoft.JSON to serialize the payload into the HttpContent</param>
    /// <returns></returns>
    Task<HttpResponseMessage> UpdateCacheRecord(string subscriberUrlPart, string dataObjectPath, string key, string keyValue, object payload, bool useNewtonsoft = false ,CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Create a new data object in the cache
    /// </summary>
    /// <param name="subscriberUrlPart">The subscriber's part of the url path</param>
    /// <param name="dataObjectPath">The data object's path segment</param>
    /// <param name="payload">The object to create in the cache</param>
    /// <param name="useNewtonsoft">Should the client use NewtonSoft.JSON to serialize the payload into the HttpContent</param>
    /// <param name="cancellationToken">A cancellation token for canceling the operation</param>
    /// <returns></returns>
    Task<HttpResponseMessage> CreateCacheRecord(string subscriberUrlPart, string dataObjectPath, object payload, bool useNewtonsoft = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sync the set of changes in the cache for a data object to the platform cosmos db
    /// </summary>
    /// <param name="subscriberUrl">The subscriber's part of the url path</param>
    /// <param name="dataObjectPath">The data object's path segment</param>
    /// <param name="syncOperations">A list of sync operations to sync to the platform</param>
    /// <param name="operationOrigin">The source of the operation</param>
    /// <param name="useNewtonsoft">Should the client use NewtonSoft.JSON to serialize the payload into the HttpContent</param>
    /// <param name="cancellationToken">A cancellation token for canceling the operation</param>
    /// <returns></returns>
    Task<HttpResponseMessage> SyncChanges(string subscriberUrl, DataObjectPath dataObjectPath, 
        IEnumerable<SyncOperation> syncOperations,
        OperationOrigin operationOrigin = OperationOrigin.PartnerApp,
        bool useNewtonsoft = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get an existing queued action from the AppNetwork service
    /// </summary>
    /// <param name="actionInstanceId">The Id of the queued action</param>
    /// <param name="cancellationToken">A cancellation token for canceling the operation</param>
    /// <returns></returns>
    Task<WrappedHttpResponse<QueuedAction>> GetQueuedAction(Guid actionInstanceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get queued actions of a given type (action path) and url part
    /// </summary>
    /// <param name="urlPart">The subscriber's part of the url path</param>
    /// <param name="actionPath">The action path</param>
    /// <param name="cancellationToken">A cancellation token for canceling the operation</param>
    /// <returns></returns>
    Task<WrappedHttpResponse<QueuedActions>> GetQueuedActions(string urlPart, string actionPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Determine if the subscriber has queued actions for a certain partner's connector
    /// </summary>
    /// <param name="urlPart">The subscriber's part of the url path</param>
    /// <param name="partnerCode"></param>
    /// <param name="module"></param>
    /// <param name="version"></param>
    /// <param name="cancellationToken">A cancellation token for canceling the operation</param>
    /// <returns></returns>
    Task<WrappedHttpResponse<bool>> SubscriberHasQueuedActions(string urlPart,  string partnerCode, string module, string version, CancellationToken cancellationToken = default);

    /// <summary>
    /// Closeout the action instance in the AppNetwork
    /// </summary>
    /// <param name="actionInstanceId">The id of the action instance</param>
    /// <param name="outcome">The action outcome</param>
    /// <param name="jobId"></param>
    /// <param name="cancellationToken">A cancellation token for canceling the operation</param>
    /// <param name="useNewtonsoft">Should the client use NewtonSoft.JSON to serialize the payload into the HttpContent</param>
    /// <param name="skipSchemaValidation"></param>
    /// <returns></returns>
    Task<HttpResponseMessage> CloseoutAction(Guid actionInstanceId, object outcome, string jobId, bool useNewtonsoft = false, bool skipSchemaValidation = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Queue an action
    /// </summary>
    /// <param name="urlPart">The subscriber path part of the URL</param>
    /// <param name="actionPath">The Action Path</param>
    /// <param name="input">The action input</param>
    /// <param name="useNewtonsoft"></param>
    /// <param name="cancellationToken">A cancellation token for canceling the operation</param>
    /// <returns></returns>
    Task<WrappedHttpResponse<QueueActionResponse>> QueueAction(string urlPart, ActionPath actionPath, object  input, bool useNewtonsoft = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get Data object definition by path
    /// </summary>
    /// <param name="dataObjectPath">The Data object path</param>
    /// <param name="cancellationToken">A cancellation token for canceling the operation</param>
    /// <returns></returns>
    Task<WrappedHttpResponse<DataObject>> GetDataObjectByPath(string dataObjectPath, CancellationToken cancellationToken = default);

    /// <summary>
    /// Start a change session
    /// </summary>
    /// <param name="subscriberUrlPart">The subscriber's part of the url path</param>
    /// <param name="dataObjectPath">The data object's path segment</param>
    /// <param name="cancellationToken">A cancellation token for canceling the operation</param>
    /// <returns></returns>
    Task<WrappedHttpResponse<CreateChangeSessionResponse>> CreateChangeSession(string subscriberUrlPart, string dataObjectPath,  CancellationToken cancellationToken = default);
    /// <summary>
    /// Close a change session
    /// </summary>
    /// <param name="subscriberUrlPart">The subscriber's part of the url path</param>
    /// <param name="dataObjectPath">The Data object path</param>
    /// <param name="sessionId">The session Id to terminate</param>
    /// <param name="cancellationToken">A cancellation token for canceling the operation</param>
    /// <returns></returns>
    Task<WrappedHttpResponse<PaginatedResponse<JsonDocument>>> CloseChangeSession(string subscriberUrlPart, string dataObjectPath, Guid sessionId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Post a set of changes to a change session
    /// </summary>
    /// <param name="subscriberUrl">The subscriber's part of the url path</param>
    /// <param name="dataObjectPath">The Data object path</param>
    /// <param name="sessionId">The session id</param>
    /// <param name="changes">the changes to post to the change session</param>
    /// <param name="cancellationToken">A cancellation token for canceling the operation</param>
    /// <returns></returns>
    Task<WrappedHttpResponse<List<DetectedChange>>> PostChangesToSession(string subscriberUrl, string dataObjectPath, Guid sessionId, IEnumerable<SessionChange> changes,  CancellationToken cancellationToken = default);

    /// <summary>
    /// Get the next queued action for a certain action path
    /// </summary>
    /// <param name="actionPath">The action path</param>
    /// <param name="subscriberId">The subscriber's id</param>
    /// <param name="jobId">The Job ID that is allocated for this action</param>
    /// <param name="cancellationToken">A cancellation token for canceling the operation</param>
    /// <returns></returns>
    Task<HttpResponseMessage> GetNextActionInstance(string actionPath, int subscriberId, Guid jobId, CancellationToken cancellationToken = default);
}
