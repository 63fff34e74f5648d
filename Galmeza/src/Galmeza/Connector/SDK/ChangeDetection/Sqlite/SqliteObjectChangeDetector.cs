/*
 * Tracks, per type name, a hash of every object seen in earlier runs in a SQLite table, and
 * classifies incoming objects as created, updated, unchanged or deleted. All reads and writes
 * share one connection and one serializable transaction opened on first use, so nothing is stored
 * until CommitAsync. A run enumerates DetectChanges fully, which flags each stored row it meets.
 * InferDeletedObjectsFromChangeDetectedObjects then reports the unflagged rows as deleted,
 * MarkChangeDetectedResultAsAcceptedAsync writes back only the results the caller accepts, and
 * CommitAsync clears the flags and commits.
 */
using System.Collections;

using Dapper;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

using Galmeza.Connector.ChangeDetection;
using Galmeza.Connector.ChangeDetection.Sqlite;
using Galmeza.Connector.SDK.ChangeDetection.Sqlite;

using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Galmeza.Connector.SDK.ChangeDetection.Sqlite;

public class SqliteObjectChangeDetector : IObjectChangeDetector, IDisposable
{
	private bool _disposed;
	/// <summary>
	/// One table holds rows for all type names, and the pair of TypeName and ObjectIdentifier is
	/// unique.
	/// </summary>
	private const string HashTableName = "ObjectHashesV2";
	private readonly ILogger _logger;

	public SqliteObjectChangeDetector(SqliteOptions options, ILogger logger)
	{
		Options = options ?? throw new ArgumentNullException(nameof(options));
		_logger = logger;
	}

	/// <summary>
	/// This is a lazy iterator: Initialize and each query run only as the caller enumerates, and
	/// each object is classified at the moment it is yielded.
	/// </summary>
	public IEnumerable<ChangeDetectionResult> DetectChanges(IEnumerable inputObjects)
	{
		Initialize();

		// The default object hash tags each result with this instance, so
		// MarkChangeDetectedResultAsAcceptedAsync can refuse results from another detector.
		var instanceHash = GetHashCode();
		var connection = Connection;
		var transaction = Transaction;
		var typeName = Options.TypeName;

		foreach (var inputObject in inputObjects)
		{
			if (inputObject == null)
			{
				_logger.LogWarning("A null record was yielded from the data reader. This record will be skipped.");
				continue;
			}

			var uniqueValue = Options.UniqueValueResolver(inputObject);
			var hash = Options.HashResolver(inputObject);
			var parameters = new { TypeName = typeName, ObjectIdentifier = uniqueValue };

			var hashRecord = connection.QuerySingleOrDefault<UploadHash>($"SELECT * FROM {HashTableName} WHERE TypeName = @TypeName AND ObjectIdentifier = @ObjectIdentifier", parameters, transaction);
			// A created object is not stored here; its row is inserted only when the result is
			// accepted.
			if (hashRecord == null)
			{
				yield return new SqliteChangeDetectionResult(inputObject, uniqueValue, ChangeDetectionResultType.Created, isTracked: false, instanceHash);
				continue;
			}

			// Flagging the row as seen keeps it out of the deleted set later in the run, whether
			// or not the object changed.
			connection.Execute($"UPDATE {HashTableName} SET WasChangeDetectedThisRun = 1 WHERE TypeName = @TypeName AND ObjectIdentifier = @ObjectIdentifier", parameters, transaction);

			// Only hash equality decides the result: a stored "a" against a new "b" gives Updated,
			// and identical strings give Unchanged.
			var resultType = hashRecord.Hash != hash ? ChangeDetectionResultType.Updated : ChangeDetectionResultType.Unchanged;
			yield return new SqliteChangeDetectionResult(inputObject, uniqueValue, resultType, isTracked: true, instanceHash);
		}
	}

	/// <summary>
	/// Results that are not accepted keep their old hash or stay absent, so the same objects are
	/// reported again on the next run. The hash is recomputed from the object rather than carried
	/// in the result.
	/// </summary>
	public Task MarkChangeDetectedResultAsAcceptedAsync(IEnumerable<ChangeDetectionResult> changeDetectionResults)
	{
		if (_disposed)
		{
			throw new ObjectDisposedException(GetType().Name);
		}

		var connection = Connection;
		var transaction = Transaction;

		foreach (var result in changeDetectionResults)
		{
			if (result is not SqliteChangeDetectionResult sqliteResult || sqliteResult.ChangeDetectorInstanceHash != GetHashCode())
			{
				throw new InvalidOperationException("The provided change detection result is not tracked by this instance of SqliteObjectChangeDetector.");
			}

			var typeName = Options.TypeName;

			// Tracked results already have a row, so that row is deleted or rehashed. Untracked
			// results are new and are inserted.
			if (sqliteResult.IsTracked)
			{
				if (sqliteResult.Type == ChangeDetectionResultType.Deleted)
				{
					connection.Execute($"DELETE FROM {HashTableName} WHERE TypeName = @TypeName AND ObjectIdentifier = @ObjectIdentifier",
						new { TypeName = typeName, ObjectIdentifier = sqliteResult.UniqueValue }, transaction);
				}
				else
				{
					connection.Execute($"UPDATE {HashTableName} SET Hash = @Hash WHERE TypeName = @TypeName and ObjectIdentifier = @ObjectIdentifier",
						new { TypeName = typeName, ObjectIdentifier = result.UniqueValue, Hash = Options.HashResolver(result.Object) }, transaction);
				}
			}
			else
			{
				// The new row is inserted with the seen flag set, so it is not reported as deleted
				// before commit.
				connection.Execute($"INSERT INTO {HashTableName} (TypeName, ObjectIdentifier, Hash, WasChangeDetectedThisRun) VALUES (@TypeName, @ObjectIdentifier, @Hash, 1)",
					new { TypeName = typeName, ObjectIdentifier = result.UniqueValue, Hash = Options.HashResolver(result.Object) }, transaction);
			}
		}

		return Task.CompletedTask;
	}

	public async Task CommitAsync()
	{
		// Clearing the flags for this type inside the same transaction leaves every row unseen for
		// the next run's deletion check.
		await Connection.ExecuteAsync($"UPDATE {HashTableName} SET WasChangeDetectedThisRun = 0 WHERE TypeName = @TypeName", new { TypeName = Options.TypeName }, Transaction);
		Transaction?.Commit();
	}

	/// <summary>
	/// Must run after DetectChanges has been fully enumerated within the same transaction, since
	/// any row not flagged by then is reported as deleted with a null object.
	/// </summary>
	public IEnumerable<ChangeDetectionResult> InferDeletedObjectsFromChangeDetectedObjects()
	{
		var instanceHash = GetHashCode();
		var connection = Connection;
		var transaction = Transaction;
		var typeName = Options.TypeName;

		foreach (var hashRecord in connection.Query<UploadHash>($"SELECT * FROM {HashTableName} WHERE TypeName = @TypeName AND WasChangeDetectedThisRun = 0", new { TypeName = typeName }, transaction))
		{
			yield return new SqliteChangeDetectionResult(null, hashRecord.ObjectIdentifier, ChangeDetectionResultType.Deleted, isTracked: true, instanceHash);
		}
	}

	private SqliteConnection GetOpenConnection()
	{
		if (Connection != null)
		{
			return Connection;
		}

		var conn = new SqliteConnection($"Data Source={Options.DatabaseFilePath};");
		conn.Open();
		return conn;
	}

	private void RunSetupScripts()
	{
		CreateSqliteDatabaseIfNotExists();

		Connection = GetOpenConnection();
		Connection.Execute(@$"CREATE TABLE IF NOT EXISTS {HashTableName} (Id INTEGER PRIMARY KEY AUTOINCREMENT, TypeName varchar(100), ObjectIdentifier varchar(100), Hash varchar(1000), WasChangeDetectedThisRun bit DEFAULT 0)");

		string sql = $"CREATE UNIQUE INDEX IF NOT EXISTS TypeNameKeyIndex ON {HashTableName}(TypeName, ObjectIdentifier)";
		Connection.Execute(sql);

		sql = $"CREATE INDEX IF NOT EXISTS TypeNameDateIndex ON {HashTableName}(TypeName, WasChangeDetectedThisRun)";
		Connection.Execute(sql);
	}

	private void CreateSqliteDatabaseIfNotExists()
	{
		if (File.Exists(Options.DatabaseFilePath))
		{
			return;
		}

		// Only the directory is created; SQLite creates the file itself when the connection opens.
		var file = new FileInfo(Options.DatabaseFilePath);
		Directory.CreateDirectory(file.DirectoryName);
	}

	/// <summary>
	/// Disposing an uncommitted transaction rolls it back, which discards the run's flags and
	/// accepted changes.
	/// </summary>
	public void Dispose()
	{
		if (_disposed)
		{
			return;
		}

		try
		{
			Transaction?.Dispose();
		}
		catch (ObjectDisposedException)
		{
		}

		try
		{
			Connection?.Dispose();
		}
		catch (ObjectDisposedException)
		{
		}

		_disposed = true;

		GC.Collect();
		GC.WaitForPendingFinalizers();
	}

	private SqliteConnection Connection { get; set; }
	private SqliteTransaction Transaction { get; set; }

	private SqliteOptions Options { get; }

	private bool Initialized { get; set; } = false;

	/// <summary>
	/// Calls after the first return at once; only the first creates the schema and opens the
	/// connection and transaction.
	/// </summary>
	public void Initialize()
	{
		if (Initialized) { return; }

		RunSetupScripts();
		if (Connection == null) throw new InvalidOperationException("Connection is not open.");

		// Every statement of the run uses this transaction, so the run is stored as a whole at
		// CommitAsync or not at all.
		Transaction = Connection.BeginTransaction(System.Data.IsolationLevel.Serializable);

		Initialized = true;
	}
}
