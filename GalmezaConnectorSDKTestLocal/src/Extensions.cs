/*
 * Sets up a host for local runs and provides JSON helpers used by the local clients.
 * ConfigureLocalDevelopment binds command-line options from configuration inside a
 * ConfigureServices callback. Only when IsLocal is set does it register local implementations of
 * the portal, connectivity, app network, file, job, cache and validation services.
 * ResolveKeysForLookup turns the values of a data object's key properties into typed pairs,
 * grouped by UrlPart. ResolveTestingResourcePath builds the dotted path into the test settings
 * from those same options.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using PELNERIX.Hosting;
using PELNERIX.Hosting.Client.AppNetwork;
using PELNERIX.Hosting.Client.AppNetworkExplorer;
using PELNERIX.Hosting.Client.JobApi;
using PELNERIX.Hosting.Client.PortalApi;
using Json.More;
using Json.Schema;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Client.ConnectivityApi;
using Galmeza.Connector.SDK.Client.FileApi;
using Galmeza.Connector.SDK.Client.Testing;
using Galmeza.Connector.SDK.Metadata.SchemaGeneration;
using Galmeza.Connector.SDK.Test.Local.Client;
using Galmeza.Connector.SDK.Test.Local.Client.Cache;
using Galmeza.Connector.SDK.Test.Local.Client.Validation;

namespace Galmeza.Connector.SDK.Test.Local;

public static class Extensions
{
    /// <summary>
    /// When running locally, registers the local service clients which reside in the <see cref="Galmeza.Connector.SDK.Test.Local.Client"/> namespace
    /// </summary>
    public static IHostBuilder ConfigureLocalDevelopment(this IHostBuilder hostBuilder, string[] args)
    {
        // The callback runs when the host builds its services, so host.Configuration, including
        // command-line values, is available at that point.
        _ = hostBuilder.ConfigureServices((host, serviceCollection) =>
        {
            CommandLineOptions commandLineOptions = new();
            // Bind fills properties by matching name, and options absent from configuration keep
            // their defaults, so IsLocal stays false unless it is supplied.
            host.Configuration.Bind(commandLineOptions);

            if (!commandLineOptions.IsLocal)
                return;

            // These are plain AddSingleton calls, so if an interface is also registered elsewhere,
            // the registration added last is the one resolved for a single instance.
            _ = serviceCollection.AddSingleton<IPortalApiClient, LocalRunPortalApi>();
            _ = serviceCollection.AddSingleton<IConnectivityClient, LocalConnectivityClient>();
            _ = serviceCollection.AddSingleton<ITestDataSource, TestDataSource>();
            _ = serviceCollection.AddSingleton<IAppNetworkClient, LocalAppNetworkClient>();
            _ = serviceCollection.AddSingleton<IAppNetworkExplorerClient, LocalAppNetworkExplorerClient>();
            _ = serviceCollection.AddSingleton<IAppNetworkFileClient, LocalAppNetworkFileClient>();
            _ = serviceCollection.AddSingleton<IFileApiClient, LocalFileApiClient>();

            _ = serviceCollection.AddSingleton<ICacheRepository, SqliteCacheRepository>();
            _ = serviceCollection.AddSingleton<IAppNetworkServerValidator, AppNetworkServerValidator>();

            _ = serviceCollection.AddSingleton<IFilePointerRetrieverClient, LocalFilePointerRetrieverClient>();
            _ = serviceCollection.AddSingleton<ISchemaBuilder, SchemaBuilder>();

            // TestingConnection picks which job client is used, and exactly one IJobApiClient is
            // registered here.
            if (commandLineOptions.TestingConnection)
                _ = serviceCollection.AddSingleton<IJobApiClient, LocalTestJobApiClient>();
            else
                _ = serviceCollection.AddSingleton<IJobApiClient, LocalRunJobApiClient>();
        });

        return hostBuilder;
    }

    /// <summary>
    /// Deserializes the node's JSON as obj's runtime type using a PopulateTypeInfoResolver built
    /// around obj; the returned instance is discarded, so any effect on obj comes through that
    /// resolver.
    /// </summary>
    public static void PopulateObject(this JsonNode jsonNode, object obj, JsonSerializerOptions? options = null)
    {
        var jsonString = jsonNode.ToJsonString();

        // When options are given, new(options) copies them, so replacing TypeInfoResolver does not
        // change the caller's instance; their resolver is wrapped, or the default one if they have
        // none.
        JsonSerializerOptions serializerOptions = options == null ? new()
        {
            TypeInfoResolver = new PopulateTypeInfoResolver(obj, new DefaultJsonTypeInfoResolver())
        } : new(options)
        {
            TypeInfoResolver = new PopulateTypeInfoResolver(obj, options.TypeInfoResolver ?? new DefaultJsonTypeInfoResolver())
        };

        _ = JsonSerializer.Deserialize(jsonString, obj.GetType(), serializerOptions);
    }

    /// <summary>
    /// Maps each key's UrlPart to (property name, value) pairs read from target. Example:
    /// PropertyNames ["id","code"] on {"id":5,"code":"A"} yields [("id",5L),("code","A")].
    /// </summary>
    public static IDictionary<string, IEnumerable<(string, object)>> ResolveKeysForLookup(this IEnumerable<DataObjectKey> dataObjectKeys, JsonNode target)
    {
        Dictionary<string, IEnumerable<(string, object)>> keyLookup = [];
        foreach (DataObjectKey dataObjectKey in dataObjectKeys)
        {
            string[] propertyNames = dataObjectKey.PropertyNames;
            (string, object)[] keyValuePairs = new (string, object)[propertyNames.Length];

            for (int i = 0; i < propertyNames.Length; i++)
            {
                // Booleans become bool, integral numbers become long and other numbers become
                // double; everything else, such as strings, goes through the string deserializer.
                object value = target[propertyNames[i]]?.GetSchemaValueType() switch
                {
                    SchemaValueType.Boolean => target[propertyNames[i]]!.Deserialize<bool>(),
                    SchemaValueType.Integer => target[propertyNames[i]]!.Deserialize<long>(),
                    SchemaValueType.Number => target[propertyNames[i]]!.Deserialize<double>(),
                    _ => target[propertyNames[i]]!.Deserialize<string>()!
                };

                keyValuePairs[i] = (propertyNames[i], value);
            }

            // Dictionary.Add throws ArgumentException when two keys share the same UrlPart.
            keyLookup.Add(dataObjectKey.UrlPart, keyValuePairs);
        }

        return keyLookup;
    }

    /// <summary>
    /// Builds the settings path. With ModuleId "m1": no DataObjectUrl gives "testSettings.m1";
    /// DataObjectUrl "orders" alone gives "testSettings.m1.orders"; adding ActionUrl "create" gives
    /// "testSettings.m1.data.orders.create", the only form that has a data segment.
    /// </summary>
    public static string ResolveTestingResourcePath(this CommandLineOptions commandLineOptions)
    {
        // Whitespace-only values count as absent, so an ActionUrl is ignored when no DataObjectUrl
        // is given.
        if (string.IsNullOrWhiteSpace(commandLineOptions.DataObjectUrl))
            return "testSettings." + commandLineOptions.ModuleId;

        if (string.IsNullOrWhiteSpace(commandLineOptions.ActionUrl))
            return "testSettings." + commandLineOptions.ModuleId + "." + commandLineOptions.DataObjectUrl;

        return $"testSettings.{commandLineOptions.ModuleId}.data.{commandLineOptions.DataObjectUrl}.{commandLineOptions.ActionUrl}";
    }
}
