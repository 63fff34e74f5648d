/*
 * Stores cached records for App Network emulation in SQLite, with one database file per partition
 * key under ./databases and each record's payload kept as JSON text in a single records table.
 * Every public operation opens its own connection and runs CREATE TABLE IF NOT EXISTS first. It
 * then runs a parameterised query scoped by Id, DataObjectId and WorkspaceId, while key and filter
 * lookups build a WHERE clause of json_extract comparisons. Delete and update look the record up
 * first, so a missing row yields 404 before any write. ExecuteOperation routes by runtime type and
 * turns exceptions into 500 responses.
 */
using System.Data;
using Dapper;
using PELNERIX.Hosting;
using PELNERIX.Hosting.Client.AppNetworkExplorer.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using AppNetwork = Galmeza.Connector.SDK.Client.AppNetwork;

namespace Galmeza.Connector.SDK.Test.Local.Client.Cache;

public class SqliteCacheRepository : ICacheRepository
{
    /// <summary>
    /// Id is the text primary key, Data holds the JSON payload that json_extract reads, and
    /// DataHash holds the hash written on create and update. This runs before every operation, so a
    /// new database, or one whose table was dropped, gets the table on first use.
    /// </summary>
    private const string CreateTableQuery = """

                                                    CREATE TABLE IF NOT EXISTS records (
                                                        Id TEXT PRIMARY KEY,
                                                        DataObjectId INTEGER,
                                                        WorkspaceId INTEGER,
                                                        CreatedOn TEXT,
                                                        ModifiedOn TEXT,
                                                        Data Text,
                                                        DataHash Text)
                                            """;

    /// <summary>
    /// Point lookup shared by LookupRecord and the "__velrilinId" key path in LookupRecordByKeys;
    /// because Id is the primary key it matches at most one row.
    /// </summary>
    private const string LookUpRecordQuery = """

                                                 SELECT Id, DataObjectId, WorkspaceId, Data, DataHash, ModifiedOn
                                                 FROM records
                                                 WHERE Id = @Id AND DataObjectId = @DataObjectId AND WorkspaceId = @WorkspaceId
                                             """;

    /// <summary>
    /// The {0} placeholder is filled by string.Format with the AND-joined conditions from the two
    /// query builders below, while the compared values stay in parameters.
    /// </summary>
    private const string LookupWithJsonExtractQuery = """

                                                              SELECT Id, DataObjectId, WorkspaceId, Data, DataHash, ModifiedOn
                                                              FROM records
                                                              WHERE {0}
                                                      """;

    private const string DeleteRecordQuery = """

                                                 DELETE
                                                 FROM records
                                                 WHERE Id = @Id AND DataObjectId = @DataObjectId AND WorkspaceId = @WorkspaceId
                                             """;

    /// <summary>
    /// Only payload, hash and modification time change; CreatedOn keeps the value written at
    /// insert.
    /// </summary>
    private const string UpdateRecordQuery = """

                                                 UPDATE records
                                                 SET ModifiedOn = @ModifiedOn, Data = @Data, DataHash = @DataHash
                                                 WHERE Id = @Id AND DataObjectId = @DataObjectId AND WorkspaceId = @WorkspaceId
                                             """;

    private const string CreateRecordQuery = """

                                                 INSERT INTO records (Id, DataObjectId, WorkspaceId, CreatedOn, ModifiedOn, Data, DataHash)
                                                 VALUES (@Id, @DataObjectId, @WorkspaceId, @CreatedOn, @ModifiedOn, @Data, @DataHash)
                                             """;

    private readonly ILogger<SqliteCacheRepository> _logger;


    public SqliteCacheRepository(ILogger<SqliteCacheRepository> logger)
    {
        _logger = logger;
        // Relative to the process working directory; CreateDirectory does nothing if the folder
        // already exists.
        Directory.CreateDirectory("./databases");
    }

    /// <summary>
    /// Drops the records table of an existing partition database when that table is missing or has
    /// no Id column, so the next operation recreates it with the current schema.
    /// </summary>
    public async Task ValidateExistingDatabase(string partitionKey)
    {
        var path = $"./databases/{partitionKey}.db";
        // With no file there is nothing to check; the first operation creates the file and table.
        if (!File.Exists(path))
        {
            return;
        }

        await using var connection = new SqliteConnection($"Data Source={path}");

        var isValid = true;
        // COUNT(1) yields 0 or 1, which is read as false or true.
        var tableExists = await connection.ExecuteScalarAsync<bool>(
            "SELECT COUNT(1) FROM sqlite_master WHERE type='table' AND name='records'");
        if (!tableExists)
        {
            isValid = false;
        }

        if (isValid)
        {
            var columns = await connection.QueryAsync<SqliteTableInfo>("PRAGMA table_info(records)");
            // Column names are compared case-insensitively, so "ID" or "Id" both pass.
            if (columns.All(a => !a.Name.Equals("id", StringComparison.OrdinalIgnoreCase)))
            {
                isValid = false;
            }
        }

        if (!isValid)
        {
            _logger.LogWarning("Detected old schema for App Network emulation; recreating database");
            // Only the table is dropped, not the file; any cached rows in it are lost, and
            // CreateTableQuery rebuilds it empty on the next call.
            await connection.ExecuteAsync("DROP TABLE IF EXISTS records");
        }
    }

    public async Task<CacheRepositoryResponse<CacheRecord>> LookupRecord(LookupOperation operation)
    {
        EnsureDatabasePathExists(operation.PartitionKey);
        // Each call opens its own connection, disposed when the method returns via await using.
        await using var connection = new SqliteConnection($"Data Source=./databases/{operation.PartitionKey}.db");

        await connection.ExecuteScalarAsync(CreateTableQuery);

        // Id is upper-cased before comparison; delete and update do the same, and
        // QuerySingleOrDefaultAsync yields null when no row matches.
        var data = await connection.QuerySingleOrDefaultAsync<SqliteCacheRecord>(LookUpRecordQuery,
            new
            {
                Id = operation.Id.ToUpper(),
                operation.DataObjectId,
                operation.WorkspaceId
            });

        if (data != null)
        {
            return new CacheRepositoryResponse<CacheRecord>
            {
                StatusCode = 200,
                Successful = true,
                Data = SqliteCacheRecord.ToCacheRecord(data)
            };
        }

        return new CacheRepositoryResponse<CacheRecord>
        {
            StatusCode = 404,
            Successful = false,
            Data = null
        };
    }

    /// <summary>
    /// Runs one query per entry in operation.Keys and concatenates all rows found, in key order.
    /// </summary>
    public async Task<CacheRepositoryResponse<IEnumerable<CacheRecord>>> LookupRecordByKeys(LookupByKeysOperation operation)
    {
        EnsureDatabasePathExists(operation.PartitionKey);
        await using var connection = new SqliteConnection($"Data Source=./databases/{operation.PartitionKey}.db");

        await connection.ExecuteScalarAsync(CreateTableQuery);

        // The key count is only a capacity hint; each key may return zero or many rows.
        var records = new List<SqliteCacheRecord>(operation.Keys.Count);
        foreach (var operationKey in operation.Keys)
        {
            // For the "__velrilinId" key only the first tuple's value is used, as the record Id;
            // an empty value list makes First() throw, and a non-string value makes the cast
            // throw.
            if (operationKey.Key == "__velrilinId")
            {
                records.AddRange(await connection.QueryAsync<SqliteCacheRecord>(LookUpRecordQuery, new
                {
                    Id = ((string?)operationKey.Value.First().Item2)?.ToUpper(),
                    operation.DataObjectId,
                    operation.WorkspaceId
                }));
            }
            else
            {
                // Any other key becomes one query in which every tuple of the entry must match at
                // once.
                var queryParameter = CreateLookupByKeysQueryParameters(operationKey.Value, operation.DataObjectId,
                    operation.WorkspaceId);
                records.AddRange(await connection.QueryAsync<SqliteCacheRecord>(queryParameter.query, queryParameter.parameter));
            }
        }

        // An empty result is a 404 here, whereas LookupRecordByFilters returns 200 with an empty
        // sequence.
        if (records.Count == 0)
        {
            return new CacheRepositoryResponse<IEnumerable<CacheRecord>>
            {
                StatusCode = 404,
                Successful = false,
                Data = null
            };
        }

        // The Select is deferred, but the rows are already loaded into the list, so enumerating it
        // later needs no open connection.
        return new CacheRepositoryResponse<IEnumerable<CacheRecord>>
        {
            StatusCode = 200,
            Successful = true,
            Data = records.Select(SqliteCacheRecord.ToCacheRecord)
        };
    }

    public async Task<CacheRepositoryResponse<IEnumerable<CacheRecord>>> LookupRecordByFilters(
        LookupByFiltersOperation operation)
    {
        EnsureDatabasePathExists(operation.PartitionKey);
        await using var connection = new SqliteConnection($"Data Source=./databases/{operation.PartitionKey}.db");

        await connection.ExecuteScalarAsync(CreateTableQuery);

        var records = new List<SqliteCacheRecord>();
        // Builds the json_extract WHERE clause; an unsupported operator throws
        // NotSupportedException here before any query runs, and it propagates to the caller.
        var queryParameter = CreateLookupByFiltersQueryParameter(operation);
        records.AddRange(await connection.QueryAsync<SqliteCacheRecord>(queryParameter.query, queryParameter.parameter));

        // Always 200 when the query runs, even if no record matched.
        return new CacheRepositoryResponse<IEnumerable<CacheRecord>>
        {
            StatusCode = 200,
            Successful = true,
            Data = records.Select(SqliteCacheRecord.ToCacheRecord)
        };
    }

    public async Task<CacheRepositoryResponse> DeleteRecord(DeleteOperation operation)
    {
        EnsureDatabasePathExists(operation.PartitionKey);
        // The Id is passed as given; LookupRecord upper-cases it itself.
        var record = await LookupRecord(new LookupOperation
        {
            Id = operation.Id,
            PartitionKey = operation.PartitionKey,
            DataObjectId = operation.DataObjectId,
            WorkspaceId = operation.WorkspaceId
        });
        // An absent record gives 404 tagged with the Delete operation name, and nothing is
        // written.
        if (!record.Successful)
        {
            return new CacheRepositoryResponse
            {
                Operation = AppNetwork.UpdateOperation.Delete.ToString(),
                StatusCode = 404,
                Successful = false
            };
        }

        await using var connection = new SqliteConnection($"Data Source=./databases/{operation.PartitionKey}.db");

        await connection.ExecuteScalarAsync(CreateTableQuery);

        // Success is decided by the affected row count, so a row removed between the lookup and
        // this statement still yields 404.
        var recordDeleted = await connection.ExecuteAsync(DeleteRecordQuery, new
        {
            Id = operation.Id.ToUpper(),
            operation.DataObjectId,
            operation.WorkspaceId
        }) > 0;

        return new CacheRepositoryResponse
        {
            Operation = AppNetwork.UpdateOperation.Delete.ToString(),
            StatusCode = recordDeleted ? 200 : 404,
            Successful = recordDeleted
        };
    }

    public async Task<CacheRepositoryResponse> UpdateRecord(UpdateOperation operation)
    {
        EnsureDatabasePathExists(operation.PartitionKey);
        // The lookup only gates the update; its returned record is not used beyond Successful.
        var record = await LookupRecord(new LookupOperation
        {
            Id = operation.Id.ToUpper(),
            PartitionKey = operation.PartitionKey,
            DataObjectId = operation.DataObjectId,
            WorkspaceId = operation.WorkspaceId
        });
        if (!record.Successful)
        {
            return new CacheRepositoryResponse
            {
                Operation = AppNetwork.UpdateOperation.Update.ToString(),
                StatusCode = 404,
                Successful = false
            };
        }

        await using var connection = new SqliteConnection($"Data Source=./databases/{operation.PartitionKey}.db");

        await connection.ExecuteScalarAsync(CreateTableQuery);

        // ModifiedOn becomes the current UTC time and DataHash is recomputed from the new Data
        // with ToMd5.
        await connection.ExecuteAsync(UpdateRecordQuery,
            new
            {
                Id = operation.Id.ToUpper(),
                ModifiedOn = DateTimeOffset.UtcNow,
                operation.Data,
                DataHash = operation.Data.ToMd5(),
                operation.DataObjectId,
                operation.WorkspaceId
            });
        // Reports 200 once the lookup succeeded, without checking the affected row count.
        return new CacheRepositoryResponse
        {
            Operation = AppNetwork.UpdateOperation.Update.ToString(),
            StatusCode = 200,
            Successful = true
        };
    }

    /// <summary>
    /// Inserts without any existence check, under a freshly generated Guid that is returned as Data
    /// so the caller can address the record later.
    /// </summary>
    public async Task<CacheRepositoryResponse<Guid>> CreateRecord(CreateOperation operation)
    {
        EnsureDatabasePathExists(operation.PartitionKey);
        await using var connection = new SqliteConnection($"Data Source=./databases/{operation.PartitionKey}.db");

        await connection.ExecuteScalarAsync(CreateTableQuery);

        var id = Guid.NewGuid();
        // CreatedOn and ModifiedOn come from two separate DateTimeOffset.UtcNow reads.
        await connection.ExecuteAsync(CreateRecordQuery,
            new
            {
                Id = id,
                operation.DataObjectId,
                operation.WorkspaceId,
                CreatedOn = DateTimeOffset.UtcNow,
                ModifiedOn = DateTimeOffset.UtcNow,
                operation.Data,
                DataHash = operation.Data.ToMd5()
            });
        return new CacheRepositoryResponse<Guid>
        {
            Operation = AppNetwork.UpdateOperation.Insert.ToString(),
            StatusCode = 200,
            Successful = true,
            Data = id
        };
    }

    /// <summary>
    /// Single entry point that converts every exception into a non-throwing 500 response with
    /// Successful false and no Operation name.
    /// </summary>
    public async Task<CacheRepositoryResponse> ExecuteOperation(ICacheOperation operation)
    {
        try
        {
            // Dispatches on the operation's runtime type; an unlisted type hits the default arm,
            // whose ArgumentOutOfRangeException is caught below.
            return operation switch
            {
                LookupOperation lookup => await LookupRecord(lookup),
                DeleteOperation delete => await DeleteRecord(delete),
                UpdateOperation update => await UpdateRecord(update),
                CreateOperation create => await CreateRecord(create),
                LookupByKeysOperation lookupByKeys => await LookupRecordByKeys(lookupByKeys),
                _ => throw new ArgumentOutOfRangeException()
            };
        }
        catch (SqliteException e)
        {
            //https://www.sqlite.org/rescode.html
            var isCorruptDatabase = e.SqliteErrorCode is 1 or 11;

            // SQLite result codes 1 or 11 are treated as a corrupt database: only the code and a
            // reset hint are logged, without the exception.
            if (isCorruptDatabase)
            {
#pragma warning disable CA1848
                _logger.LogError("Error code ({ErrorCode}) during Galmeza emulation. " +
                                 "This can likely be resolved by running `galmeza test reset`", e.SqliteErrorCode);
#pragma warning restore CA1848
                return new CacheRepositoryResponse
                {
                    Successful = false,
                    StatusCode = 500
                };
            }

#pragma warning disable CA1848
            // Other SQLite errors are logged with the exception and the operation object.
            _logger.LogError(e, "Error executing operation {OperationType}", operation); 
#pragma warning restore CA1848

            return new CacheRepositoryResponse
            {
                Successful = false,
                StatusCode = 500
            };
        }
        catch (Exception ex)
        {
#pragma warning disable CA1848
            // Non-SQLite failures, such as the default switch arm or an unsupported operator, land
            // here.
            _logger.LogError(ex, "Error executing operation {OperationType}", operation); 
#pragma warning restore CA1848
            return new CacheRepositoryResponse
            {
                Successful = false,
                StatusCode = 500
            };
        }
    }

    private static (string query, DynamicParameters parameter) CreateLookupByKeysQueryParameters(
        IEnumerable<(string, object?)> keys, long dataObjectId, long workspaceId)
    {
        List<string> queryBuilder = [];
        DynamicParameters parameter = new();

        // Scope condition always comes first, so an empty key list matches every record of this
        // data object and workspace.
        queryBuilder.Add("DataObjectId = @DataObjectId AND WorkspaceId = @WorkspaceId ");

        parameter.Add("@DataObjectId", dataObjectId);
        parameter.Add("@WorkspaceId", workspaceId);

        var index = 0;
        foreach (var key in keys)
        {
            parameter.Add($"@Key{index}Value", key.Item2);
            // The property name goes in as a bound JSON path parameter rather than SQL text.
            parameter.Add($"@Key{index}Path", $"$.{key.Item1}");
            queryBuilder.Add($"json_extract(Data, @Key{index}Path) = @Key{index}Value");
            index++;
        }

        return new ValueTuple<string, DynamicParameters>(string.Format(LookupWithJsonExtractQuery,
            string.Join(" AND ", queryBuilder)), parameter);
    }

    /// <summary>
    /// Builds the WHERE clause for filter lookups, one json_extract condition per filter, all
    /// joined with AND after the data object and workspace scope.
    /// </summary>
    private static (string query, DynamicParameters parameter) CreateLookupByFiltersQueryParameter(
        LookupByFiltersOperation operation)
    {
        DynamicParameters parameter = new();
        List<string> queryBuilder = [];

        queryBuilder.Add("DataObjectId = @DataObjectId AND WorkspaceId = @WorkspaceId ");

        parameter.Add("@DataObjectId", operation.DataObjectId);
        parameter.Add("@WorkspaceId", operation.WorkspaceId);

        var index = 0;
        foreach (var filter in operation.Filters)
        {
            var valueName = $"@Filter{index}Value";
            var pathName = $"@Filter{index}Path";
            // Names are captured before the increment, so the first filter uses @Filter0Value and
            // @Filter0Path.
            index++;

            parameter.Add(valueName, filter.Value);
            parameter.Add(pathName, $"$.{filter.PropertyName}");
            // Like, StartsWith and EndsWith wrap the bound value in % wildcards with SQLite's ||
            // concatenation; % or _ inside the value still act as LIKE wildcards.
            if (filter.Operator == "Like")
            {
                queryBuilder.Add($"json_extract(Data, {pathName}) LIKE '%' || {valueName} || '%'");
            }
            else if (filter.Operator == "StartsWith")
            {
                queryBuilder.Add($"json_extract(Data, {pathName}) LIKE {valueName} || '%'");
            }
            else if (filter.Operator == "EndsWith")
            {
                queryBuilder.Add($"json_extract(Data, {pathName}) LIKE '%' || {valueName}");
            }
            else if (filter.Operator == "In")
            {
                // Produces "IN @FilterNValue"; Dapper expands this into a parenthesised list when
                // the value is a non-string enumerable.
                queryBuilder.Add($"json_extract(Data, {pathName}) IN {valueName}");
            }
            else
            {
                // Remaining operators are mapped to SQL symbols, and an unknown one throws from
                // GetOperatorString.
                queryBuilder.Add(
                    $"json_extract(Data, {pathName}) {GetOperatorString(filter.Operator)} {valueName}");
            }
        }

        return new ValueTuple<string, DynamicParameters>(string.Format(LookupWithJsonExtractQuery,
            string.Join(" AND ", queryBuilder)), parameter);
    }


    /// <summary>
    /// Creates the parent folder of a partition's database file. For example, "a/b" creates
    /// ./databases/a for ./databases/a/b.db, while "x" with no slash yields an empty join and
    /// creates ./databases itself.
    /// </summary>
    private static void EnsureDatabasePathExists(string path)
    {
        if (!Directory.Exists($"./databases/{path}"))
        {
            Directory.CreateDirectory($"./databases/{string.Join('/', path.Split('/')[..^1])}");
        }
    }

    /// <summary>
    /// Maps operator names to SQL comparison symbols, such as "GreaterThanOrEqualTo" to "&gt;=".
    /// Symbols already in SQL form, including "&lt;&gt;", pass through unchanged, and "Contains" or
    /// any unknown name throws NotSupportedException.
    /// </summary>
    private static string GetOperatorString(string filterOperator)
    {
        return filterOperator switch
        {
            "Equal" => "=",
            "NotEqual" => "!=",
            "GreaterThan" => ">",
            "GreaterThanOrEqualTo" => ">=",
            "LessThan" => "<",
            "LessThanOrEqualTo" => "<=",
            "Contains" => throw new NotSupportedException("Contains is not supported"),
            "=" or "!=" or "<>" or ">" or ">=" or "<" or "<=" => filterOperator,
            _ => throw new NotSupportedException($"{filterOperator} is not supported")
        };
    }
}

public class SqliteTableInfo
{
    public string Cid { get; init; }
    public string Name { get; init; }
    public string Type { get; init; }
    public string NotNull { get; init; }
    public string DefaultValue { get; init; }
    public string Pk { get; init; }
}
