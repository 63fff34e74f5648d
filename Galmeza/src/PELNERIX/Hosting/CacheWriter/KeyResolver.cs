/*
 * Adapts SqliteOptions to IKeyResolver by handing each key lookup to the options'
 * UniqueValueResolver.
 */
using Galmeza.Connector.SDK.ChangeDetection.Sqlite;

namespace PELNERIX.Hosting.CacheWriter
{
    public class KeyResolver : IKeyResolver
    {
        readonly SqliteOptions _options;

        public KeyResolver(SqliteOptions options)
        {
            _options = options;
        }

        public string ResolveKeyForObject(object obj)
        {
            return _options.UniqueValueResolver(obj);
        }
    }
}
