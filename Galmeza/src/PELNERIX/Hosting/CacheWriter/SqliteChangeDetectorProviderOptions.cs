/*
 * Registry of change detection settings keyed by lower-cased data object path. Default key and
 * hash resolvers apply when an object has no override of its own. Callers register paths through
 * ForDataObjectAt. ResolveOptionsForDataObject later combines the registered or default resolvers
 * with the host's database path into SqliteOptions. Lookups ignore case because every path is
 * lower-cased before it is stored or read.
 */
using PELNERIX.Hosting;
using PELNERIX.Hosting.CacheWriter;
using PELNERIX.Hosting.SystemInterface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.ChangeDetection.Sqlite;

namespace PELNERIX.Hosting.CacheWriter;

public class SqliteChangeDetectorProviderOptions
{
    readonly IHostContext _hostContext;
    
    internal Dictionary<string, SqliteChangeDetectorOptions> OptionsForDataObjects { get; } = new();

    public SqliteChangeDetectorProviderOptions(IHostContext hostContext)
    {
        _hostContext = hostContext ?? throw new ArgumentNullException(nameof(hostContext));
    }

    /// <summary>
    /// Has no default value; while it stays null, resolving any object that lacks its own key
    /// resolver throws.
    /// </summary>
    public Func<object, (string, string[])> DefaultKeyResolver { get; set; }

    public Func<object, string> DefaultHashResolver { get; set; } = obj =>
    {
        // Objects that are not JTokens go to the shared calculator. A JToken is written as compact
        // JSON and hashed with MD5, which gives 16 bytes rendered as uppercase hex pairs separated
        // by hyphens, 47 characters in all.
        if (obj is not Newtonsoft.Json.Linq.JToken jToken)
        {
            return ObjectToJsonHashCalculator.CalculateHash(obj);
        }
        
        StringBuilder stringBuilder = new StringBuilder();
        using var md5 = global::System.Security.Cryptography.MD5.Create();
        using (var stringWriter = new StringWriter(stringBuilder))
        using (var textWriter = new Newtonsoft.Json.JsonTextWriter(stringWriter))
        {
            stringBuilder.Clear();
            textWriter.Formatting = Newtonsoft.Json.Formatting.None;
            jToken.WriteTo(textWriter);
            string json = stringBuilder.ToString();

            return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(json)));
        }
    };

    public SqliteChangeDetectorOptions ForDataObjectAt(string dataObjectPath)
    {
        if (string.IsNullOrWhiteSpace(dataObjectPath))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(dataObjectPath));
        }
        dataObjectPath = dataObjectPath.ToLower();
        // Calling this again for the same path replaces the earlier settings with a fresh instance
        // that has no resolvers.
        return OptionsForDataObjects[dataObjectPath] = new SqliteChangeDetectorOptions(dataObjectPath, this);
    }

    internal Func<object, (string, string[])> GetKeyResolverForDataObject(string dataObjectPath)
    {
        if (string.IsNullOrWhiteSpace(dataObjectPath))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(dataObjectPath));
        }
        dataObjectPath = dataObjectPath.ToLower();
        OptionsForDataObjects.TryGetValue(dataObjectPath, out var dataObjectOptions);
        // A per-object resolver wins over the default; with neither registered, this throws
        // InvalidOperationException.
        return dataObjectOptions?.KeyResolver ?? DefaultKeyResolver ?? throw new InvalidOperationException($"No key resolver registered for object with path {dataObjectPath} and no default key resolver has been registered.");
    }
    
    internal SqliteOptions ResolveOptionsForDataObject(string dataObjectPath)
    {
        if (string.IsNullOrWhiteSpace(dataObjectPath))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(dataObjectPath));
        }
        dataObjectPath = dataObjectPath.ToLower();
        OptionsForDataObjects.TryGetValue(dataObjectPath, out var dataObjectOptions);
        // The key resolver is captured once here and wrapped so keys come out in the escaped,
        // slash-joined form. The hash resolver falls back to the default in the same way.
        var dataObjectPathObj = new DataObjectPath(dataObjectPath);
        var keyResolver = GetKeyResolverForDataObject(dataObjectPath);
        return new SqliteOptions(
            dataObjectPathObj.GetDatabasePath(_hostContext),
            dataObjectPath,
            dataObjectOptions?.HashResolver ?? DefaultHashResolver,
            (obj) => obj.ResolveKeyForObject(keyResolver)
        );
    }
}
