/*
 * Settings for one SqliteObjectChangeDetector: the database file, the type name that scopes its
 * rows, and the functions that compute each object's hash and identifier. The constructor rejects
 * a blank type name and null resolvers.
 */
namespace Galmeza.Connector.SDK.ChangeDetection.Sqlite;

public class SqliteOptions : SqliteDatabaseOptions
{
	public SqliteOptions(string databaseFilePath, string typeName, Func<object, string> hashResolver, Func<object, string> uniqueValueResolver)
		: base(databaseFilePath)
	{
		if (string.IsNullOrWhiteSpace(typeName))
		{
			throw new ArgumentException("Value cannot be null or whitespace.", nameof(typeName));
		}

		TypeName = typeName;
		HashResolver = hashResolver ?? throw new ArgumentNullException(nameof(hashResolver));
		UniqueValueResolver = uniqueValueResolver ?? throw new ArgumentNullException(nameof(uniqueValueResolver));
	}

	public string TypeName { get; }
	public Func<object, string> HashResolver { get; }
	public Func<object, string> UniqueValueResolver { get; }
}
