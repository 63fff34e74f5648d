/*
 * Creates change detectors and key resolvers for a data object path from shared provider options.
 * Each call resolves the options again and builds a new instance, so nothing is cached between
 * calls.
 */
using PELNERIX.Hosting.Action;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.ChangeDetection;
using Galmeza.Connector.SDK.ChangeDetection.Sqlite;

namespace PELNERIX.Hosting.CacheWriter;

public class SqliteChangeDetectorProvider : IDataObjectChangeDetectorProvider
{
    private readonly SqliteChangeDetectorProviderOptions _options;

    public SqliteChangeDetectorProvider(SqliteChangeDetectorProviderOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public IObjectChangeDetector ProvideChangeDetector(string dataObjectPath, ILogger logger)
    {
        // Resolution throws if the path is blank, or if neither a per-object key resolver nor a
        // default key resolver is registered.
        var options = _options.ResolveOptionsForDataObject(dataObjectPath);
        return new SqliteObjectChangeDetector(options, logger);
    }

    public IKeyResolver ProvideKeyResolver(string dataObjectPath)
    {
        var options = _options.ResolveOptionsForDataObject(dataObjectPath);
        return new KeyResolver(options);
    }
}
