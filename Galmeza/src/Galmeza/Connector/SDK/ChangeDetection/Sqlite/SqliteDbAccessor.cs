/*
 * Maintenance operations on the change-detection SQLite file: an integrity check and a rebuild
 * attempt. Each call opens its own connection from the configured path and disposes of it when the
 * call ends.
 */
using Dapper;

namespace Galmeza.Connector.SDK.ChangeDetection.Sqlite
{
    public class SqliteDbAccessor
    {
        private readonly SqliteDatabaseOptions _options;

        public SqliteDbAccessor(SqliteDatabaseOptions options)
        {
            _options = options;
        }

        public void AttemptCorruptionFix()
        {
            using var conn = GetOpenConnection();
            // VACUUM rewrites the database file and then REINDEX rebuilds every index.
            conn.Execute("VACUUM;");
            conn.Execute("REINDEX;");
        }

        public IEnumerable<string> GetIntegrityCheckResults()
        {
            using var conn = GetOpenConnection();
            // Dapper buffers the rows by default, so the result can still be read after the
            // connection is disposed.
            return conn.Query<string>("SELECT * FROM pragma_integrity_check();");
        }

        public bool DoesIntegrityCheckPass()
        {
            using var conn = GetOpenConnection();
            var results = conn.Query<string>("SELECT * FROM pragma_integrity_check();");
            // An empty result, or a result where every row equals "ok" ignoring case, counts as
            // passing. Any other row means a reported problem.
            return !results.Any() || results.All(x => x.Equals("ok", StringComparison.OrdinalIgnoreCase));
        }

        private Microsoft.Data.Sqlite.SqliteConnection GetOpenConnection()
        {
            var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={_options.DatabaseFilePath};");
            conn.Open();
            return conn;
        }
    }
}
