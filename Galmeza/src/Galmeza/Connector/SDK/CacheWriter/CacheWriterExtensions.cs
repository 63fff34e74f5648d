/*
 * Helper extensions that connector service definitions call while wiring up cache writing. They
 * register data readers under a path derived from the data object type, and they build or fill the
 * key resolver options that a change detector factory later turns into a provider. Key
 * registration goes through options.ForDataObjectAt, keyed by connector, module id and the type's
 * URL part.
 */
using PELNERIX.Hosting;
using PELNERIX.Hosting.CacheWriter;

using Microsoft.Extensions.DependencyInjection;


using Galmeza.Connector.SDK;
using Galmeza.Connector.SDK.Abstraction.Change;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.Hosting.Configuration;
using Galmeza.Connector.SDK.Metadata;

namespace Galmeza.Connector.SDK.CacheWriter;

public static class CacheWriterExtensions
{
	/// <summary>
	/// Registers a data reader for the provided data type with the generic DataReaderSettings.
	/// </summary>
	public static void RegisterDataReader<TReader, TDataObject>(this ICacheWriterService service, string moduleId,
		ICacheWriterObjectConfig config, DataReaderSettings dataReaderSettings, string[] modifiedSinceDateConfigPath = null)
		where TReader : IDataReaderBase
	{
		var dataReaderPath = NamingExtensions.DataObjectUrlPart(typeof(TDataObject));
		service.RegisterDataReader<TReader, TDataObject>(moduleId, dataReaderPath, config, dataReaderSettings, modifiedSinceDateConfigPath);
	}

	/// <summary>
	/// The reader's modified-since path points at the Checkpoint property of a per-type section
	/// named after the type plus "Config". If the Pascal name were Invoice, the path would be
	/// ["InvoiceConfig", "Checkpoint"].
	/// </summary>
	public static void RegisterIncrementalDataReader<TReader, TDataObject>(this ICacheWriterService service, string moduleId,
		ICacheWriterObjectConfig config, DataReaderSettings dataReaderSettings)
		where TReader : IDataReaderBase
	{
		var dataReaderPath = NamingExtensions.DataObjectUrlPart(typeof(TDataObject));
		var checkpointPath = NamingExtensions.DataObjectTypeToPascal(typeof(TDataObject)) + "Config";

		// The check runs before registration, so a mismatched config fails here instead of falling
		// back to full reads, as CacheWriterConfigManager does for configs without a checkpoint.
		if (config is not IIncrementalCacheWriterConfig)
		{
			throw new Exception("RegisterIncrementalDataReader was called with a configuration that is not of the type IncrementalCacheWriterConfig. Either make sure your configuration is of that type or use one of the RegisterDataReader methods available.");
		}
		service.RegisterDataReader<TReader, TDataObject>(moduleId, dataReaderPath, config, dataReaderSettings, [checkpointPath, nameof(IIncrementalCacheWriterConfig.Checkpoint)]);
	}

	/// <summary>
	/// Passing null leaves the provider with no default key resolver, so only object paths
	/// registered explicitly get one.
	/// </summary>
	public static IChangeDetectorResolverOptions CreateProviderOptionsWithNoDefaultResolver(this IChangeDetectorFactory factory)
	{
		return factory.CreateDefaultResolverOptions(null);
	}

	public static IChangeDetectorResolverOptions CreateProviderOptionsWithDefaultIdKey(this IChangeDetectorFactory factory)
	{
		return factory.CreateDefaultResolverOptions(new DefaultDataObjectKey());
	}

	/// <summary>
	/// Keys on the given properties under the URL part "id", marked as primary.
	/// </summary>
	public static IChangeDetectorResolverOptions CreateProviderOptionsWithPropertyKey(this IChangeDetectorFactory factory, params string[] propertyNames)
	{
		return factory.CreateDefaultResolverOptions(new DataObjectKey("id", propertyNames, true));
	}

	/// <summary>
	/// Reads key definitions from the type's attributes and registers the primary key first, then
	/// every alternate key. When the type declares no primary key, nothing is registered,
	/// alternates included, so a type with two alternate keys and no primary leaves the options
	/// unchanged.
	/// </summary>
	public static void RegisterKeysForObject<TDataObject>(this IConnectorServiceDefinition serviceDefinition, IChangeDetectorResolverOptions options, ConnectorDefinition connector)
	{
		var keys = typeof(TDataObject).GetKeysFromAttributes();

		var primaryKeys = keys.Where(x => x.IsPrimary);
		// More than one primary key is rejected with an exception.
		if (primaryKeys.Count() > 1)
		{
			throw new Exception("Data object of type " + typeof(TDataObject).Name + " can have at most one primary key.");
		}

		var alternateKeys = keys.Where(x => x.IsPrimary == false);

		var primaryKey = primaryKeys.FirstOrDefault();
		if (primaryKey is not null)
		{
			var urlPart = NamingExtensions.DataObjectUrlPart(typeof(TDataObject));
			options.ForDataObjectAt(connector, serviceDefinition.ModuleId, urlPart, primaryKey);

			foreach (var alternateKey in alternateKeys)
			{
				options.ForDataObjectAt(connector, serviceDefinition.ModuleId, urlPart, alternateKey);
			}
		}
	}

	/// <summary>
	/// Unlike RegisterKeysForObject, this method and the next take the key properties directly.
	/// Here urlPart names the key, while the object path still comes from TDataObject.
	/// </summary>
	public static void RegisterPrimaryKeyForObject<TDataObject>(this IConnectorServiceDefinition serviceDefinition, IChangeDetectorResolverOptions options, ConnectorDefinition connector, string urlPart, params string[] propertyNames)
	{
		var dataObjectUrlPart = NamingExtensions.DataObjectUrlPart(typeof(TDataObject));
		options.ForDataObjectAt(connector, serviceDefinition.ModuleId, dataObjectUrlPart, new DataObjectKey(urlPart, propertyNames, true));
	}

	public static void RegisterAlternateKeyForObject<TDataObject>(this IConnectorServiceDefinition serviceDefinition, IChangeDetectorResolverOptions options, ConnectorDefinition connector, string urlPart, params string[] propertyNames)
	{
		var dataObjectUrlPart = NamingExtensions.DataObjectUrlPart(typeof(TDataObject));
		options.ForDataObjectAt(connector, serviceDefinition.ModuleId, dataObjectUrlPart, new DataObjectKey(urlPart, propertyNames, false));
	}
}
