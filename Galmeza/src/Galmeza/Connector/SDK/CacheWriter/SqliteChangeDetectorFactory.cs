/*
 * Creates SQLite-backed change detector providers from the key resolver options gathered during
 * registration. CreateProvider copies the default key resolver, if any, and each per-path resolver
 * into SqliteChangeDetectorProviderOptions bound to the host context.
 */
using PELNERIX.Hosting;
using PELNERIX.Hosting.CacheWriter;

using Galmeza.Connector.SDK.Abstraction.Change;
using Galmeza.Connector.SDK.Hosting.Configuration;

namespace Galmeza.Connector.SDK.CacheWriter;

public class SqliteChangeDetectorFactory : IChangeDetectorFactory
{
	private IHostContext _hostContext;

	public SqliteChangeDetectorFactory(IHostContext hostContext)
	{
		_hostContext = hostContext;
	}

	public IChangeDetectorResolverOptions CreateDefaultResolverOptions(DataObjectKey defaultKeyResolver)
	{
		return new ChangeDetectorResolverOptions(defaultKeyResolver);
	}

	public IDataObjectChangeDetectorProvider CreateProvider(IChangeDetectorResolverOptions options)
	{
		var config = new SqliteChangeDetectorProviderOptions(_hostContext);
		// A null default key yields a null default resolver.
		config.DefaultKeyResolver = options.DefaultKeyResolver?.BuildKeyResolver();
		foreach (var item in options.ResolversForDataPath)
		{
			config.ForDataObjectAt(item.Key).UseKeyResolver(item.Value);
		}

		return new SqliteChangeDetectorProvider(config);
	}
}
