/*
 * Holds the file path for the Sqlite persistent storage, and rejects a null, empty or whitespace
 * path as soon as the options are built.
 */
namespace Galmeza.Connector.SDK.ChangeDetection.Sqlite;

/// <summary>
/// Options for the Sqlite Persistent Storage.
/// </summary>
public class SqliteDatabaseOptions
{
    public string DatabaseFilePath { get; }

    public SqliteDatabaseOptions(string databaseFilePath)
    {
        if (string.IsNullOrWhiteSpace(databaseFilePath))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(databaseFilePath));
        }
        DatabaseFilePath = databaseFilePath;
    }
}
