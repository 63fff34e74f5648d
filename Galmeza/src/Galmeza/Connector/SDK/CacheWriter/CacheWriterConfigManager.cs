/*
 * Reads and persists the point a cache write resumes from, which is kept inside the service's JSON
 * configuration. GetModifiedSinceDateTime decides for each reader whether a write starts from a
 * stored date, from a checkpoint held on the object config, or from scratch.
 * TrySetNewModifiedSincePointerInServiceConfig writes a new value at a property path and pushes
 * the whole configuration to the portal API. It updates the host's in-memory copy only after the
 * portal accepts the change.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

using PELNERIX.Hosting;
using PELNERIX.Hosting.CacheWriter;
using PELNERIX.Hosting.Client.PortalApi;

using Microsoft.Extensions.Logging;

namespace Galmeza.Connector.SDK.CacheWriter;

public class CacheWriterConfigManager : ICacheWriterConfigManager
{
	/// <summary>
	/// Parsed on the first date lookup and then reused, so values written later through
	/// TrySetNewModifiedSincePointerInServiceConfig are not read back by this instance.
	/// </summary>
	private JsonDocument InitialServiceConfig { get; set; }
	private ILogger _logger;
	private IHostContext _hostContext;
	private IPortalApiClient _portalApiClient;

	public CacheWriterConfigManager(ILogger<CacheWriterConfigManager> logger, IHostContext hostContext, IPortalApiClient portalApiClient)
	{
		_hostContext = hostContext;
		_logger = logger;
		_portalApiClient = portalApiClient;
	}
	/// <summary>
	/// Walks the path one segment at a time. Every segment but the last must already exist, and the
	/// last is created or overwritten with the pointer string. For the path ["AccountConfig",
	/// "Checkpoint"] the result is AccountConfig.Checkpoint = pointer.
	/// </summary>
	public async Task<bool> TrySetNewModifiedSincePointerInServiceConfig(DataReaderInfo readerInfo, string pointer,
		CancellationToken cancellationToken = default)
	{
		var pointerPath = readerInfo.ModifiedSinceDateConfigPath ?? [];
		var updatedServiceConfig = JsonNode.Parse(_hostContext.GetServiceConfig().Configuration);
		// With no path, or a configuration that parses to JSON null, there is nothing to store, so
		// the method reports success.
		if (updatedServiceConfig == null || !pointerPath.Any())
		{
			return true;
		}

		var jsonNode = updatedServiceConfig.Root;
		for (var index = 0; index < pointerPath.Length; index++)
		{
			var part = pointerPath[index];
			if (jsonNode == null)
			{
				return false;
			}

			if (index + 1 == pointerPath.Length)
			{
				jsonNode[part] = pointer;
			}
			else
			{
				// A missing intermediate object stops the walk and returns false, and nothing is
				// sent.
				if (jsonNode[part] == null)
				{
					return false;
				}

				jsonNode = jsonNode[part];
			}

		}

		// The in-memory configuration is replaced only after the portal accepts the update, so the
		// two stay in step when the update fails.
		var response = await UpdateModifiedSinceDate(updatedServiceConfig, cancellationToken);
		if (response)
		{
			_hostContext.GetServiceConfig().Configuration = JsonSerializer.Serialize(updatedServiceConfig);
		}
		
		return response;
	}

	/// <summary>
	/// Returns null both for a full write and for a checkpoint-based write; only a date found in
	/// the configuration yields a value.
	/// </summary>
	public DateTime? GetModifiedSinceDateTime(DataReaderInfo readerInfo, ICacheWriterObjectConfig config, IDataReaderBase reader)
	{
		if (config is not IModifiedSinceCacheWriteConfig { EnableModifiedSince: true })
		{
			return null;
		}

		var (modifiedSinceDate, pointer) = GetModifiedSinceDateFromServiceConfig(readerInfo.ModifiedSinceDateConfigPath, reader, config);
		//  If we are using Pointer, then we want to do a full cache pull if a pointer is not set.  However, this does not indicate that an error took place.
		if (modifiedSinceDate.HasValue)
		{
			_logger.LogInformation("Retrieving '{DataObjectPath}' modified since {ModifiedSinceDate:R}", readerInfo.DataObjectPath.ToString(), modifiedSinceDate);
			return modifiedSinceDate;
		}

		if (pointer != null)
		{
			_logger.LogInformation("Retrieving '{DataObjectPath}' since checkpoint '{Checkpoint}'", readerInfo.DataObjectPath.ToString(), pointer);
			return null;
		}

		_logger.LogWarning("'{DataObjectPath}' will do a full cache write due to no checkpoint found", readerInfo.DataObjectPath.ToString());
		return null;
	}

	private (DateTime? modifiedSinceDate, string pointer) GetModifiedSinceDateFromServiceConfig(string[] modifiedSinceDateConfigPath, IDataReaderBase dataReader, ICacheWriterObjectConfig config)
	{
		// Incremental readers never use a date. Their position is the Checkpoint on the object
		// config, and a config without one gives a null pointer and therefore a full read.
		if (dataReader is IIncrementalDataReader)
		{
			string pointer = null;
			if (config is IIncrementalCacheWriterConfig incrementalConfig)
			{
				pointer = incrementalConfig.Checkpoint;
			}
			else
			{
				_logger.LogWarning("Configuration type {Name} is being used for an Incremental data reader, but does not implement the IIncrementalCacheWriterConfig. Will do a full cache reads", config.GetType().Name);
			}
			return (null, pointer);
		}

		if (modifiedSinceDateConfigPath is not { Length: > 0 })
		{
			_logger.LogWarning("IModifiedSinceCacheWriteConfig is used but no path to the property was provided. ");
			return (null, null);
		}

		InitialServiceConfig ??= JsonDocument.Parse(_hostContext.GetServiceConfig().Configuration);

		var jsonElement = InitialServiceConfig.RootElement;
		// Each path segment descends one object level, and any missing segment abandons the date
		// lookup.
		foreach (var property in modifiedSinceDateConfigPath)
		{
			if (!jsonElement.TryGetProperty(property, out jsonElement))
			{
				_logger.LogWarning("The modified since path for the properties {modifiedSincePath} could not be found", string.Join(',', modifiedSinceDateConfigPath ?? []));
				return (null, null);
			}
		}

		DateTime? modifiedSinceDate = null;
		// TryGetDateTime accepts only a JSON string, so an explicit null is skipped first. A
		// string that isn't a parsable date also leaves the result null.
		if (jsonElement.ValueKind != JsonValueKind.Null && jsonElement.TryGetDateTime(out var sinceDate))
		{
			modifiedSinceDate = sinceDate;
		}

		return (modifiedSinceDate, null);
	}

	/// <summary>
	/// Sends the complete configuration with the current Id and Description. A non-success status
	/// or any exception is logged and reported as false rather than thrown.
	/// </summary>
	private async Task<bool> UpdateModifiedSinceDate(JsonNode updatedServiceConfig, CancellationToken cancellationToken = default)
	{
		try
		{
			var updateServiceConfigResponse = await _portalApiClient.UpdateServiceConfiguration(_hostContext.GetServiceConfig().Id, _hostContext.GetServiceConfig().Description,
				JsonSerializer.Deserialize<JsonDocument>(updatedServiceConfig), cancellationToken);
			if (!updateServiceConfigResponse.IsSuccessStatusCode)
			{
				_logger.LogWarning("Unable to persist Last Modified Date updates with status: {StatusCode}", updateServiceConfigResponse.StatusCode);
			}

			return updateServiceConfigResponse.IsSuccessStatusCode;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Unable to persist Last Modified Date updates with message: {Exception}", ex.Message);
		}

		return false;
	}
}
