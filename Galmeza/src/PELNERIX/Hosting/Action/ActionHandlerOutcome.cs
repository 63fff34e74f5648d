using System.Text.Json.Serialization;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using PELNERIX.Hosting.CacheWriter;
using Galmeza.Connector.SDK.CacheWriter;

namespace PELNERIX.Hosting.Action;

/// <summary>
/// Describes the outcome of an action handler.
/// </summary>
public class ActionHandlerOutcome
{
    /// <summary>
    /// Represents the type of outcome of an action handlers execution.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonIgnore]
    [Newtonsoft.Json.JsonIgnore]
    public ActionHandlerOutcomeType Type { get; }
    
    /// <summary>
    /// Represents the status of  action handlers execution.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonPropertyName("status")]
    [JsonProperty("status")]
    public string Status => Type.ToString();

    /// <summary>
    /// Any useful data that will be returned to caller from App Network
    /// </summary>
    [global::System.Text.Json.Serialization.JsonPropertyName("data")]
    [JsonProperty("data")]
    public object Data { get; }
    
    /// <summary>
    /// Any changes that resulted in a cache change that you want to propagate back to downstream systems will be placed here and is organized per collection name.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonIgnore]
    [Newtonsoft.Json.JsonIgnore]
    [Obsolete]
    public IDictionary<string, SyncOperation[]> CacheChanges { get; }

    /// <summary>
    /// Any changes that resulted in a cache change that you want to propagate back to downstream systems will be placed here. Each collection represents a collection of changes,
    /// and you can place updates for multiple physical collections inside in a collection, just use the 'Sync Collection Name' to indicate which collection it is targeted for this is necessary
    /// if you have a 1-to-N relationship between upstream change and destination The Sequence and Priority properties are to indicate the order in which to process the change collections. Keep in mind that
    /// rules such as background actions that run whenever there are unprocessed actions could be triggered while App Network is processing the changes.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonIgnore]
    [Newtonsoft.Json.JsonIgnore]
    public IEnumerable<CacheSyncCollection> CacheChangeCollections { get; }

    /// <summary>
    /// The legacy dictionary form keeps a dictionary (empty when null) and leaves the collection
    /// list empty.
    /// </summary>
    internal ActionHandlerOutcome(ActionHandlerOutcomeType type, object data, IDictionary<string, SyncOperation[]> cacheChanges)
    {
        // Rejects casts of undefined numbers to the enum, so Status always names a defined member.
        if (!Enum.IsDefined<ActionHandlerOutcomeType>(type))
        {
            throw new InvalidEnumArgumentException(nameof(type), (int)type, typeof(ActionHandlerOutcomeType));
        }
        Type = type;
        Data = data;
        CacheChanges = cacheChanges ?? new Dictionary<string, SyncOperation[]>();
        CacheChangeCollections = new List<CacheSyncCollection>();
    }

    /// <summary>
    /// The collection form never sets CacheChanges, so it stays null; readers of the obsolete
    /// property must handle null.
    /// </summary>
    internal ActionHandlerOutcome(ActionHandlerOutcomeType type, object data, IEnumerable<CacheSyncCollection> cacheChanges)
    {
        if (!Enum.IsDefined<ActionHandlerOutcomeType>(type))
        {
            throw new InvalidEnumArgumentException(nameof(type), (int)type, typeof(ActionHandlerOutcomeType));
        }
        Type = type;
        Data = data;
        // A null collection becomes an empty list, so CacheChangeCollections is never null.
        CacheChangeCollections = cacheChanges ?? new List<CacheSyncCollection>();
    }

    /// <summary>
    /// Create a successful operation outcome
    /// </summary>
    public static ActionHandlerOutcome Successful()
    {
        // Parameterless outcomes pass an empty collection, so CacheChanges is null for them as
        // well.
        return new ActionHandlerOutcome(ActionHandlerOutcomeType.Successful, null, Enumerable.Empty<CacheSyncCollection>());
    }

    /// <summary>
    /// Create a successful operation outcome
    /// </summary>
    /// <typeparam name="TActionOutput">Type of returned data</typeparam>
    public static ActionHandlerOutcome Successful<TActionOutput>(TActionOutput data)
    {
        return new ActionHandlerOutcome(ActionHandlerOutcomeType.Successful, data, Enumerable.Empty<CacheSyncCollection>());
    }

    /// <summary>
    /// Create a successful operation outcome
    /// </summary>
    /// <typeparam name="TActionOutput">Type of returned data</typeparam>
    /// <param name="data">The objects to return</param>
    /// <param name="cacheChanges">The changes that resulted from the actions execution</param>
    public static ActionHandlerOutcome Successful<TActionOutput>(TActionOutput data, IDictionary<string, SyncOperation[]> cacheChanges)
    {
        return new ActionHandlerOutcome(ActionHandlerOutcomeType.Successful, data, cacheChanges);
    }
    
    /// <summary>
    /// Create a successful operation outcome
    /// </summary>
    /// <param name="cacheChanges">The changes that resulted from the actions execution</param>
    public static ActionHandlerOutcome Successful(IDictionary<string, SyncOperation[]> cacheChanges)
    {
        return new ActionHandlerOutcome(ActionHandlerOutcomeType.Successful, null, cacheChanges);
    }

    /// <summary>
    /// Create a successful operation outcome
    /// </summary>
    /// <typeparam name="TActionOutput">Type of returned data</typeparam>
    /// <param name="data">The objects to return</param>
    /// <param name="cacheChanges">The changes that resulted from the actions execution</param>
    public static ActionHandlerOutcome Successful<TActionOutput>(TActionOutput data, IEnumerable<CacheSyncCollection> cacheChanges)
    {
        return new ActionHandlerOutcome(ActionHandlerOutcomeType.Successful, data, cacheChanges);
    }

    /// <summary>
    /// Create a successful operation outcome
    /// </summary>
    /// <param name="cacheChanges">The changes that resulted from the actions execution</param>
    public static ActionHandlerOutcome Successful(IEnumerable<CacheSyncCollection> cacheChanges)
    {
        return new ActionHandlerOutcome(ActionHandlerOutcomeType.Successful, null, cacheChanges);
    }

    /// <summary>
    /// Create a failed operation outcome.
    /// </summary>
    public static ActionHandlerOutcome Failed()
    {
        return new ActionHandlerOutcome(ActionHandlerOutcomeType.Failed, null, Enumerable.Empty<CacheSyncCollection>());
    }

    /// <summary>
    /// Create a failed operation outcome
    /// </summary>
    /// <typeparam name="TActionFailure">Type of returned error data</typeparam>
    /// <param name="data">The objects to return</param>
    public static ActionHandlerOutcome Failed<TActionFailure>(TActionFailure data)
    {
        return new ActionHandlerOutcome(ActionHandlerOutcomeType.Failed, data, Enumerable.Empty<CacheSyncCollection>());
    }
    
    /// <summary>
    /// Create a failed operation outcome
    /// </summary>
    /// <typeparam name="TActionFailure">Type of returned</typeparam>
    /// <param name="data">The objects to return</param>
    /// <param name="cacheChanges">The changes that resulted from the actions execution</param>
    public static ActionHandlerOutcome Failed<TActionFailure>(TActionFailure data, IDictionary<string, SyncOperation[]> cacheChanges)
    {
        // Failed outcomes can still carry cache changes, for work done before the failure.
        return new ActionHandlerOutcome(ActionHandlerOutcomeType.Failed, data, cacheChanges);
    }

    /// <summary>
    /// Create a failed operation outcome
    /// </summary>
    /// <typeparam name="TActionOutput">Type of returned error data</typeparam>
    /// <param name="data">The objects to return</param>
    /// <param name="cacheChanges">The changes that resulted from the actions execution</param>
    public static ActionHandlerOutcome Failed<TActionOutput>(TActionOutput data, IEnumerable<CacheSyncCollection> cacheChanges)
    {
        return new ActionHandlerOutcome(ActionHandlerOutcomeType.Failed, data, cacheChanges);
    }
}
