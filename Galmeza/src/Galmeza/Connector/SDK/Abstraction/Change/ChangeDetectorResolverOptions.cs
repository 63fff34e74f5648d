using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Hosting.Configuration;

namespace Galmeza.Connector.SDK.Abstraction.Change;

/// <summary>
/// The change detector resolver options
/// </summary>
public class ChangeDetectorResolverOptions : IChangeDetectorResolverOptions
{
    /// <summary>
    /// The default key resolver
    /// </summary>
    public DataObjectKey DefaultKeyResolver { get; private set; }
    /// <summary>
    /// Key resolvers for individual data object paths
    /// </summary>
    public Dictionary<string, Func<object, (string resourceId, string[] path)>> ResolversForDataPath { get; } = new();

    /// <summary>
    /// Change detector resolver options
    /// </summary>
    /// <param name="dataObjectKey"></param>
    public ChangeDetectorResolverOptions(DataObjectKey dataObjectKey)
    {
        // Used when no resolver has been set for a specific data object path.
        DefaultKeyResolver = dataObjectKey;
    }

    /// <summary>
    /// Paths are lowercased before storing, so lookups need a lowercased path to match. Setting the
    /// same path again replaces the earlier resolver.
    /// </summary>
    void ForDataObjectAt(string dataObjectPath, Func<object, (string key, string[] keyValueProperties)> keyResolver)
    {
        // An empty or whitespace path throws rather than storing a resolver under an empty key.
        if (string.IsNullOrWhiteSpace(dataObjectPath))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(dataObjectPath));
        }

        dataObjectPath = dataObjectPath.ToLower();
        ResolversForDataPath[dataObjectPath] = keyResolver;
    }

    /// <summary>
    /// Set the key resolver for a data object at a certain path
    /// </summary>
    /// <param name="connectorDefinition"></param>
    /// <param name="moduleId"></param>
    /// <param name="dataObjectUrlPart"></param>
    /// <param name="dataObjectKey"></param>
    public void ForDataObjectAt(ConnectorDefinition connectorDefinition, string moduleId, string dataObjectUrlPart, DataObjectKey dataObjectKey)
    {
        // Builds the same lowercase endpoint form the action service uses, so keys match across
        // both.
        var dataObjectPath = connectorDefinition.BuildDataObjectEndpoint(moduleId, dataObjectUrlPart).ToLower();
        ForDataObjectAt(dataObjectPath, dataObjectKey.BuildKeyResolver());
    }
}
