/*
 * Fluent per-data-object settings for the SQLite change detector. They hold optional key and hash
 * resolvers that override the provider-wide defaults when set.
 */
using System;

namespace PELNERIX.Hosting.CacheWriter;

public class SqliteChangeDetectorOptions
{
    readonly SqliteChangeDetectorProviderOptions _options;

    internal string DataObjectPath { get; }
    internal Func<object, (string, string[])> KeyResolver { get; set; }
    internal Func<object, string> HashResolver { get; set; }

    internal SqliteChangeDetectorOptions(string dataObjectPath, SqliteChangeDetectorProviderOptions options)
    {
        _options = options;
        DataObjectPath = dataObjectPath ?? throw new ArgumentNullException(nameof(dataObjectPath));
    }

    public SqliteChangeDetectorOptions UseKeyResolver(Func<object, (string, string[])> keyResolver)
    {
        KeyResolver = keyResolver;
        return this;
    }

    public SqliteChangeDetectorOptions UseHashResolver(Func<object, string> hashResolver)
    {
        HashResolver = hashResolver;
        return this;
    }

    /// <summary>
    /// Registers this same instance under another lower-cased path, so several data objects share
    /// one set of resolvers. DataObjectPath keeps the first path, and a later registration for the
    /// same path replaces the earlier one.
    /// </summary>
    public SqliteChangeDetectorOptions AndAt(string dataObjectPath)
    {
        if (string.IsNullOrWhiteSpace(dataObjectPath))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(dataObjectPath));
        }
        _options.OptionsForDataObjects[dataObjectPath.ToLower()] = this;
        return this;
    }
}
