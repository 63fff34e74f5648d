/*
 * Carries the sync operations produced for one data object type within one module.
 */
using System;

using PELNERIX.Hosting.CacheWriter;

namespace Galmeza.Connector.SDK.CacheWriter;

public class CacheSyncCollection
{
	public string ModuleId { get; set; }
	public Type DataObjectType { get; set; }
	public SyncOperation[] CacheChanges { get; set; }
}
