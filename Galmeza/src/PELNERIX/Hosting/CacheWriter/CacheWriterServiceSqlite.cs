/*
 * Pulls records from registered data readers and pushes them to AppNetwork in batches of 25 sync
 * operations, optionally passing them through a SQLite-backed change detector so that only
 * created, updated and inferred-deleted records are sent. RunAsync picks the mode from the run
 * request's configuration JSON. A named data object path runs that one reader once, with optional
 * filters. An empty path runs every registered reader whose config enables upload through
 * RunDataReaderAsync, which picks a sync method, advances the modified-since checkpoint only when
 * AppNetwork reported no failed items, and retries once after repairing a corrupt change detection
 * database. Change-detected batches are marked accepted in the detector item by item from the
 * AppNetwork response, and the detector is committed after all batches and deletes are written.
 */
using PELNERIX.Hosting.Client.AppNetwork;
using PELNERIX.Hosting.Client.AppNetwork.Models;
using PELNERIX.Hosting.Client.PortalApi;
using static PELNERIX.Hosting.Extensions;
using PELNERIX.Hosting.SystemInterface;
using PELNERIX.Hosting.Telemetry;
using Microsoft.ApplicationInsights;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Galmeza.Connector.ChangeDetection;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.ChangeDetection;
using Galmeza.Connector.SDK.ChangeDetection.Sqlite;
using Galmeza.Connector.SDK.Client.AppNetwork;

namespace PELNERIX.Hosting.CacheWriter
{
    public abstract class CacheWriterServiceSqlite : IConnectorService
    {
        /// <summary>
        /// Metric names sent through SendTelemetryMetric, the first when a corruption repair fails
        /// and the second when SQLite reports the change detection database as busy.
        /// </summary>
        private const string SqliteCorruptionMetricName = "SqliteCorruption";
        private const string OverlappingSqliteUseMetricName = "OverlappingSqliteUse";

        /// <summary>
        /// Number of records per AppNetwork sync request in both sync paths; it is also the flush
        /// threshold for the change detection buffer and the starting capacity of the
        /// accepted-records list.
        /// </summary>
        private const int RecordReadBatchSize = 25;
        private readonly IHostContext _hostContext;
        private readonly IHostConnectionContext _hostConnectionContext;
        private readonly ILogger<CacheWriterServiceSqlite> _logger;
        private readonly IAppNetworkClient _appNetworkClient;
        private readonly ICacheWriterConfigManager _configurationManager;
        /// <summary>
        /// Filled by RegisterDataReader; RunAsync either looks an entry up by data object path or
        /// walks all entries in registration order. Nothing removes entries or rejects duplicates.
        /// </summary>
        private readonly List<DataReaderInfo> _readerObjects = new();
        private readonly TelemetryClient _telemetryClient;

        /// <summary>
        /// Captured once in the constructor and used as the default modified-since checkpoint, so
        /// the checkpoint written after a long sync still points at the moment this service
        /// instance was built, not when the sync finished.
        /// </summary>
        private readonly DateTime _serviceStartTime;

        /// <summary>
        /// Called once per change-detected sync; SyncWithChangeDetection owns the returned detector
        /// and disposes it in its finally block, even when a write or the commit throws.
        /// </summary>
        protected abstract IObjectChangeDetector GetChangeDetector(string dataObjectPointer, ILogger logger);

        /// <summary>
        /// Passed to SyncChanges as the Newtonsoft flag, ORed with whether any operation's data is
        /// a JToken, so with this default the flag is true for every request; an override returning
        /// false only takes effect for batches holding no JToken data.
        /// </summary>
        protected virtual bool UseNewtonsoft => true;

        /// <summary>
        /// Both obsolete overloads discard the portal API client, and this one also discards its
        /// TelemetryClient argument; the client actually used is resolved from the dependency
        /// container by the main constructor.
        /// </summary>
        [Obsolete("This constructor is no longer used, please use one of the ones that does not take the IPortalApiClient. Exists only for backwards compatibility with old connectors.")]
        protected CacheWriterServiceSqlite(IHostContext hostContext,
                                           ILogger<CacheWriterServiceSqlite> logger,
                                           IAppNetworkClient appNetworkClient,
                                           IPortalApiClient portalApiClient,
                                           TelemetryClient telemetryClient,
                                           IHostConnectionContext hostConnectionContext)
            : this(hostContext, logger, appNetworkClient, hostConnectionContext)
        {
        }

        [Obsolete("This constructor is no longer used, please use one of the ones that does not take the IPortalApiClient. Exists only for backwards compatibility with old connectors.")]
        protected CacheWriterServiceSqlite(IHostContext hostContext,
                                           ILogger<CacheWriterServiceSqlite> logger,
                                           IAppNetworkClient appNetworkClient,
                                           IPortalApiClient portalApiClient,
                                           IHostConnectionContext hostConnectionContext)
            : this(hostContext, logger, appNetworkClient, hostConnectionContext)
        {
        }

        /// <summary>
        /// Resolves ICacheWriterConfigManager and TelemetryClient with GetRequiredService, so
        /// construction throws if either is missing from the host's container.
        /// </summary>
        protected CacheWriterServiceSqlite(IHostContext hostContext,
                                           ILogger<CacheWriterServiceSqlite> logger,
                                           IAppNetworkClient appNetworkClient,
                                           IHostConnectionContext hostConnectionContext)
        {
            _hostContext = hostContext;
            _logger = logger;
            _appNetworkClient = appNetworkClient;
            _serviceStartTime = DateTime.UtcNow;
            _configurationManager = hostContext.GetDependencyContainer().GetRequiredService<ICacheWriterConfigManager>();
            _telemetryClient = hostContext.GetDependencyContainer().GetRequiredService<TelemetryClient>();
            _hostConnectionContext = hostConnectionContext;
        }

        /// <summary>
        /// Consulted only by CreateSyncOperation for records marked Delete in the plain sync path;
        /// this base version throws, so a subclass whose readers emit delete operations must
        /// override it and return a non-null resolver.
        /// </summary>
        protected virtual IKeyResolver? GetKeyResolver(string dataObjectPointer)
        {
            throw new Exception("Not implemented");
        }

        /// <summary>
        /// Stores reader metadata only; the reader instance is resolved from the dependency
        /// container at run time. Registering the same path twice makes a filtered RunAsync for
        /// that path throw, because its lookup uses SingleOrDefault.
        /// </summary>
        public void RegisterDataReader<TReader>(string fullyQualifiedDataObjectPath, ICacheWriterObjectConfig config, DataReaderSettings dataReaderSettings, string[]? modifiedSinceDateConfigPath = null)
            where TReader : IDataReaderBase
        {
            _readerObjects.Add(new DataReaderInfo(typeof(TReader),
                                                  new DataObjectPath(fullyQualifiedDataObjectPath),
                                                  config,
                                                  dataReaderSettings.UseChangeDetection,
                                                  dataReaderSettings.DisableDeletes,
                                                  modifiedSinceDateConfigPath));
        }


        /// <summary>
        /// The single-reader path does not go through RunDataReaderAsync, so it has no SQLite error
        /// handling, no corruption repair and no checkpoint update, and any exception reaches the
        /// caller.
        /// </summary>
        public async Task RunAsync(CancellationToken cancellationToken)
        {
            var container = _hostContext.GetDependencyContainer();

            var serviceRunRequest = _hostContext.GetServiceRunRequest();

            var cacheWriteServiceRunConfiguration = GetCacheWriteServiceRunConfiguration(serviceRunRequest);

            if (!string.IsNullOrWhiteSpace(cacheWriteServiceRunConfiguration.DataObjectPath))
            {

                // SingleOrDefault returns null when nothing matches and throws when more than one
                // entry matches; the comparison is an exact, case-sensitive match on
                // DataObjectPath.ToString().
                var readerInfo = _readerObjects.SingleOrDefault(x => x.DataObjectPath.ToString() == cacheWriteServiceRunConfiguration.DataObjectPath);

                if (readerInfo == null)
                {
                    throw new Exception($"No DataReader found matching the filtered data reader data path: {cacheWriteServiceRunConfiguration.DataObjectPath}");
                }

                // GetRequiredService throws for an unregistered type, unlike the null check in
                // RunDataReaderAsync.
                var dataReader = (IDataReaderBase)container.GetRequiredService(readerInfo.Type);

                // IAsyncDataReader is tested before IDataReader here, the reverse of
                // RunDataReaderAsync, so a reader implementing both takes this filter-capable
                // branch.
                if (dataReader is IAsyncDataReader asyncDataReader)
                {
                    IEnumerable<object?> data;

                    if (cacheWriteServiceRunConfiguration.Filters != null)
                    {
                        // Builds a readable name/value list from the filter document, for example
                        // {"region":"EU","limit":10} gives "region : EU, limit : 10";
                        // EnumerateObject throws if the root is not a JSON object.
                        var filterDescription = String.Join(", ", cacheWriteServiceRunConfiguration.Filters.RootElement.EnumerateObject().Select(x => x.Name + " : " + x.Value));

                        _logger.LogInformation(
                            "Writing <{0}> ({1}) data objects to cache with filter parameters ({2})",
                            readerInfo.DataObjectPath,
                            dataReader.GetFriendlyTypeName(),
                            filterDescription);
                    }
                    else
                    {
                        _logger.LogInformation(
                            "Writing <{0}> ({1}) data objects to cache",
                            readerInfo.DataObjectPath,
                            dataReader.GetFriendlyTypeName());
                    }

                    // Filters travel as RequestParameterOverrides and no ModifiedSinceDate is set,
                    // so a filtered run ignores the stored checkpoint. ToEnumerable lets the
                    // batching sync methods consume the async stream as a plain sequence.
                    data = asyncDataReader.GetDataAsync(new DataObjectCacheWriteArguments { RequestParameterOverrides = cacheWriteServiceRunConfiguration.Filters }, cancellationToken).ToEnumerable();

                    // SkipChangeDetection comes only from the run request and takes the place of
                    // the reader's registered UseChangeDetection setting, which this path never
                    // reads; the returned failure flag is discarded.
                    if (cacheWriteServiceRunConfiguration.SkipChangeDetection)
                    {
                        await SyncWithoutChangeDetection(data, readerInfo, cancellationToken: cancellationToken)
                             .ConfigureAwait(false);
                    }
                    else
                    {
                       await SyncWithChangeDetection(data, readerInfo, cancellationToken: cancellationToken)
                            .ConfigureAwait(false);
                    }
                }
                else if (dataReader is IDataReader legacyDataReader)
                {
                    // The legacy interface cannot receive filters, so a filtered request is logged
                    // as an error and nothing is synced, without throwing.
                    if (cacheWriteServiceRunConfiguration.Filters != null)
                    {
                        _logger.LogError("The data object path '{dataObjectPath}' is running under the legacy data reader interface and cannot run with filter parameters", readerInfo.DataObjectPath);
                    }
                    else
                    {
                        _logger.LogInformation(
                        "Writing <{0}> ({1}) data objects to cache",
                            readerInfo.DataObjectPath,
                            dataReader.GetFriendlyTypeName());

                        var legacyData = await legacyDataReader.GetDataAsync(cancellationToken).ConfigureAwait(false);

                        if (cacheWriteServiceRunConfiguration.SkipChangeDetection)
                        {
                            await SyncWithoutChangeDetection(legacyData, readerInfo, cancellationToken: cancellationToken)
                                .ConfigureAwait(false);
                        }
                        else
                        {
                            await SyncWithChangeDetection(legacyData, readerInfo, cancellationToken: cancellationToken)
                                .ConfigureAwait(false);
                        }
                    }

                }
                else
                {
                    throw new Exception("Could not cast data reader to a valid filtered DataReader type.");
                }

            }
            else
            {
                // Running with nothing registered only produces warnings; the loop below then does
                // nothing.
                var dataReaderObjectsPresent = _readerObjects.Any();

                if (!dataReaderObjectsPresent)
                {
                    _logger.LogWarning($"No data reader objects were registered prior to execution of this service: '{_hostContext.GetService().ServiceName}'");
                    _logger.LogWarning("Make sure your cache writer service (legacy) or your cache writer service definition has a data reader registered.");
                }

                // this is the legacy path where all data readers are run
                foreach (var readerInfo in _readerObjects)
                {
                    //if the user signals the service to cancel, it is our implicit contract with them that they are ready to be torn down.
                    if (cancellationToken.IsCancellationRequested)
                        break;

                    // A null config, or an UploadObject of false or null, skips the reader.
                    var config = readerInfo.Config;
                    if (config?.UploadObject != true)
                        continue;

                    // Readers run one after another, and RunDataReaderAsync catches its own
                    // exceptions, so one failing reader does not stop the rest. Passing true
                    // allows one corruption repair per reader.
                    await RunDataReaderAsync(container, readerInfo, config!, fixSqlCorruptionIfHappens: true, cancellationToken: cancellationToken);
                }
            }


        }

        /// <summary>
        /// Resolves the reader, reads with the modified-since date, syncs, then updates the
        /// checkpoint. Every exception is caught and logged, with SQLite error codes mapped to
        /// specific handling; the corruption handler calls this method again with the repair flag
        /// cleared, which limits recursion to one retry.
        /// </summary>
        private async Task RunDataReaderAsync(IServiceProvider container, DataReaderInfo readerInfo, ICacheWriterObjectConfig config, bool fixSqlCorruptionIfHappens = false, CancellationToken cancellationToken = default)
        {
            try
            {
                // GetService returns null for an unregistered type, which is logged and skipped; a
                // registered type that is not an IDataReaderBase throws InvalidCastException,
                // caught by the general handler below.
                var dataReaderBase = (IDataReaderBase?)container.GetService(readerInfo.Type);

                if (dataReaderBase == null)
                {
                    _logger.LogError(
                        "Could not resolve data reader of type {DataReaderType} for data object {DataObjectPath}. Ensure that the data reader is registered with the dependency container for the '{ModuleKey}/v{ModuleVersion}' cache writer service definition",
                        readerInfo.Type,
                        readerInfo.DataObjectPath,
                        readerInfo.DataObjectPath.SystemInterfaceCode,
                        readerInfo.DataObjectPath.SystemInterfaceVersion);

                    return;
                }

                _logger.LogInformation(
                    "Writing <{DataObjectPath}> ({DataReaderName}) data objects to cache",
                    readerInfo.DataObjectPath,
                    dataReaderBase.GetFriendlyTypeName());

                // Computed before reading, but only the async reader receives it through the
                // arguments, since IDataReader.GetDataAsync takes only the token.
                var modifiedSince = _configurationManager.GetModifiedSinceDateTime(readerInfo, config, dataReaderBase);

                var dataObjectCacheWriteArguments = new DataObjectCacheWriteArguments
                {
                    ModifiedSinceDate = modifiedSince
                };

                IEnumerable<object?> data;

                // IDataReader is tested first, so a type implementing both interfaces is read
                // through the legacy call and gets no modified-since date.
                if (dataReaderBase is IDataReader dataReader)
                {
                    data = await dataReader.GetDataAsync(cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    var asyncDataReader = dataReaderBase as IAsyncDataReader;
                    if (asyncDataReader != null)
                    {
                        data = asyncDataReader.GetDataAsync(dataObjectCacheWriteArguments, cancellationToken).ToEnumerable();
                    }
                    else
                    {
                        throw new Exception("Could not cast data reader to a valid interface type.");
                    }
                }

                bool cacheResultHadFailures;
                // An incremental reader with change detection requested falls back to a plain sync
                // with a warning, change detection off also syncs plainly, and every other case
                // uses the detector. The result is true when AppNetwork reported any failed
                // insert, update or delete.
                if (dataReaderBase is IIncrementalDataReader && readerInfo.UseChangeDetection)
                {
                    _logger.LogWarning("Incremental data readers do not currently support change detection. Opting out of change detection on '{DataObjectPath}'", readerInfo.DataObjectPath);
                    cacheResultHadFailures = await SyncWithoutChangeDetection(data, readerInfo, cancellationToken: cancellationToken).ConfigureAwait(false);
                }
                else if (!readerInfo.UseChangeDetection)
                {
                    cacheResultHadFailures = await SyncWithoutChangeDetection(data, readerInfo, cancellationToken: cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    cacheResultHadFailures = await SyncWithChangeDetection(data, readerInfo, cancellationToken: cancellationToken).ConfigureAwait(false);
                }

                // Reached only when the sync returns normally; any exception skips the checkpoint
                // update, so the next run reuses the old modified-since value.
                await UpdateModifiedSinceIfNecessary(readerInfo, config, cacheResultHadFailures, dataReaderBase, cancellationToken);
            }
            catch (SqliteException e) when (e.SqliteErrorCode == SQLitePCL.raw.SQLITE_CORRUPT)
            {
                // The first corruption hit repairs the database and reruns the whole reader; the
                // rerun passes false, so a second corruption is only logged instead of looping.
                _logger.LogCritical(e, "Change detection db is corrupted on the data reader for data object {DataObjectPath}", readerInfo.DataObjectPath);
                if (fixSqlCorruptionIfHappens)
                {
                    _logger.LogInformation("Attempting to fix corruption for data object {DataObjectPath}", readerInfo.DataObjectPath);
                    var success = FixSqlite(readerInfo);
                    if (!success)
                    {
                        _telemetryClient.SendTelemetryMetric(SqliteCorruptionMetricName, _hostContext, readerInfo);
                        _logger.LogError("Sqlite corruption fix failed for data object {DataObjectPath}, will not attempt to run data reader", readerInfo.DataObjectPath);
                        return;
                    }

                    _logger.LogInformation("Corruption fix succesful, rerunning data reader {DataObjectPath}", readerInfo.DataObjectPath);
                    await RunDataReaderAsync(container, readerInfo, config, fixSqlCorruptionIfHappens: false, cancellationToken: cancellationToken);
                }
                else
                {
                    _logger.LogCritical(e, "Change detection DB is corrupted on the data reader for data object {DataObjectPath}; will not attempt corruption fix", readerInfo.DataObjectPath);
                }
            }
            catch (SqliteException e) when (e.SqliteErrorCode == SQLitePCL.raw.SQLITE_BUSY)
            {
                // SQLITE_BUSY is taken to mean another instance of this reader holds the same
                // change detection database, so this run skips the reader and records an overlap
                // metric.
                _telemetryClient.SendTelemetryMetric(OverlappingSqliteUseMetricName, _hostContext, readerInfo);
                _logger.LogWarning("There is already an instance of data reader {DataObjectPath} running with change detection enabled, skipping this data reader", readerInfo.DataObjectPath);
            }
            catch (SqliteException e) when (e.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
            {
                // The exception itself is not logged; the reader is skipped and the message points
                // to duplicate keys in the record set.
                _logger.LogError("Skipping data reader {DataObjectPath} due to a constraint violation. This is likely due to a duplicate key in the record set", readerInfo.DataObjectPath);
            }
            catch (SqliteException e)
            {
                _logger.LogError(e, "An error ({ErrorCode}) occurred while executing a data reader for data object {DataObjectPath}", e.SqliteErrorCode, readerInfo.DataObjectPath);
            }
            catch (Exception e)
            {
                // Any non-SQLite failure from resolving, reading, syncing or updating
                // configuration is logged for this reader and swallowed.
                _logger.LogError(e, "An error occurred while executing a data reader for data object {DataObjectPath}", readerInfo.DataObjectPath);
            }
        }

        /// <summary>
        /// Only configs implementing IModifiedSinceCacheWriteConfig with EnableModifiedSince set
        /// are touched, and only after a failure-free sync, so a partly failed run starts again
        /// from the old checkpoint next time.
        /// </summary>
        private async Task UpdateModifiedSinceIfNecessary(DataReaderInfo readerInfo, ICacheWriterObjectConfig config, bool resultHadFailures, IDataReaderBase dataReader, CancellationToken cancellationToken = default)
        {
            if (config is IModifiedSinceCacheWriteConfig modifiedSinceConfig && modifiedSinceConfig.EnableModifiedSince)
            {
                // The default checkpoint below is _serviceStartTime serialized by
                // System.Text.Json, which yields a quoted ISO 8601 JSON string rather than bare
                // date text.
                if (!resultHadFailures)
                {
                    //supplier logic both returns a modifiedSinceDate AND can update a data reader whose incrementor is something other than a time stamp (like an incremental id).

                    //if a new modifiedSinceDate is returned in the payload, this initial value will be overwritten with it
                    //if no modifiedSinceDate returned, this broad default date forces a full pull and the name of the date is a bit of a mis-nomer.
                    string? checkpoint = JsonSerializer.Serialize(_serviceStartTime);

                    //if the data reader base happens to be of this type, we can run it through discover the actual checkpoint from the reader itself.
                    if (dataReader is IIncrementalDataReader incDataReader)
                    {
                        // A blank checkpoint from an incremental reader ends the method without
                        // writing anything, rather than falling back to the service start time.
                        checkpoint = incDataReader.GetCheckpoint();
                        if (string.IsNullOrWhiteSpace(checkpoint))
                        {
                            _logger.LogWarning("No checkpoint returned from data reader; will not update checkpoint in service configuration for '{DataObjectPath}'", readerInfo.DataObjectPath);
                            return;
                        }
                    }
                    
                    //we should be able to succeed here in all cases and don't want to complicate the message or break here.
                    if (!await _configurationManager.TrySetNewModifiedSincePointerInServiceConfig(readerInfo, checkpoint, cancellationToken: cancellationToken))
                    {
                        // A failed write is only a warning; the path in the message is the
                        // registered config path joined with commas, or empty when none was
                        // registered.
                        _logger.LogWarning("Unable to update configuration for '{DataObjectPath}' at path [{ServiceConfigPath}]", readerInfo.DataObjectPath.ToString(), string.Join(',', readerInfo.ModifiedSinceDateConfigPath ?? Array.Empty<string>()));
                    }
                }
                else
                {
                    _logger.LogWarning("Due to AppNetwork data object cache failures, the configuration for '{DataObjectPath}' will not be updated", readerInfo.DataObjectPath.ToString());
                }
            }
        }

        /// <summary>
        /// Returns true when the database passes an integrity check, either straight away or after
        /// one repair attempt. A database that already passes is reported as fixed with no change
        /// made, and the caller still reruns the reader.
        /// </summary>
        private bool FixSqlite(DataReaderInfo readerInfo)
        {
            _logger.LogInformation("Starting SQLite corruption fix for {DataObjectPath}", readerInfo.DataObjectPath);
            var sqliteDbAccessor = new SqliteDbAccessor(new SqliteDatabaseOptions(Extensions.GetDatabasePath(readerInfo.DataObjectPath, _hostContext)));
            var integrityTest = sqliteDbAccessor.DoesIntegrityCheckPass();
            if (!integrityTest)
            {
                // One repair attempt, then a second integrity check; if that still fails, the
                // check results are joined into the error log and false is returned.
                sqliteDbAccessor.AttemptCorruptionFix();
                integrityTest = sqliteDbAccessor.DoesIntegrityCheckPass();
                if (!integrityTest)
                {
                    var integrityTestResults = string.Join(", ", sqliteDbAccessor.GetIntegrityCheckResults());
                    _logger.LogError("Sqlite Db remains in a corrupted state after attempted fix! Integrity check results : {integrityCheckResults}", integrityTestResults);
                    return false;
                }
                _logger.LogInformation("Sqlite corruption fix successful! Attempting cache write for data object {DataObjectPath}", readerInfo.DataObjectPath);
            }

            return true;
        }

        /// <summary>
        /// A null configuration string becomes "{}", which deserializes with no properties set;
        /// leading and trailing whitespace is trimmed first.
        /// </summary>
        private static CacheWriterServiceRunConfiguration GetCacheWriteServiceRunConfiguration(ServiceRunRequest serviceRunRequest)
        {
            return JsonSerializer.Deserialize<CacheWriterServiceRunConfiguration>(serviceRunRequest.ConfigurationJson?.Trim() ?? "{}");
        }

        /// <summary>
        /// Sends every record, in batches of 25, without consulting a detector. The HTTP status
        /// code is not checked; each response body is parsed as per-item results and added to the
        /// summary, and the method returns true if any insert, update or delete failed.
        /// </summary>
        private async Task<bool> SyncWithoutChangeDetection(IEnumerable<object?> data, DataReaderInfo readerInfo, CancellationToken cancellationToken = default)
        {
            var summary = new CacheSyncSummary();

            foreach (var recordBatch in data.Batch(RecordReadBatchSize))
            {
                //we are going to take this batch and reprocess it into a record operations batch
                var syncOperations = recordBatch.Select(record => CreateSyncOperation(record, readerInfo.DataObjectPath.ToString())).ToArray();

                // The subscriber's URL part and the data object path address the endpoint; the
                // cancellation token is passed through on this path.
                var response = await _appNetworkClient.SyncChanges(
                    _hostContext.GetSubscriber().UrlPart,
                    readerInfo.DataObjectPath,
                    syncOperations,
                    OperationOrigin.PartnerApp,
                    syncOperations.Any(a => a.Data is JToken) || UseNewtonsoft,
                    cancellationToken: cancellationToken
                ).ConfigureAwait(false);

                // Throws if the body parses to null, which on the per-reader path is caught by
                // RunDataReaderAsync.
                await UpdateCacheChangeSummary(summary, response, cancellationToken).ConfigureAwait(false);
            }

            _logger.LogInformation("Completed writing <{DataObjectPointer}> data objects to cache", readerInfo.DataObjectPath);
            _logger.LogInformation(
                "App Network sync summary for {0}\nInserts: {1} successful, {2} no change, {3} failed\nUpdates: {4} successful, {5} no change, {6} failed\nDeletes: {7} successful, {8} no change, {9} failed",
                readerInfo.DataObjectPath,
                summary.SuccessfulInsertedRecords, summary.NoChangeInsertedRecords, summary.FailedInsertedRecords,
                summary.SuccessfulUpdatedRecords, summary.NoChangeUpdatedRecords, summary.FailedUpdatedRecords,
                summary.SuccessfulDeletedRecords, summary.NoChangeDeletedRecords, summary.FailedDeletedRecords);

            // For example, a summary with 40 successful inserts and 1 failed delete returns true,
            // which stops UpdateModifiedSinceIfNecessary from moving the checkpoint.
            return (summary.FailedInsertedRecords > 0 || summary.FailedUpdatedRecords > 0 || summary.FailedDeletedRecords > 0);
        }

        /// <summary>
        /// Plain records become upserts with a null key. An IDataReaderObject is unwrapped to its
        /// DataObject, and one marked Delete becomes a delete whose key comes from the subclass's
        /// key resolver; the data still carries the object for deletes.
        /// </summary>
        private SyncOperation CreateSyncOperation(object? record, string dataObjectPath)
        {
            var op = "upsert";
            object? data = record;
            string? key = null;

            if (record is IDataReaderObject readerObject)
            {
                if (readerObject.Operation == UpdateOperation.Delete)
                {
                    key = GetKeyResolver(dataObjectPath)!.ResolveKeyForObject(readerObject.DataObject);
                    op = "delete";
                }
                data = readerObject.DataObject;
            }

            return new SyncOperation(op, key, data);
        }

        /// <summary>
        /// Streams records through the detector, sending created and updated results in batches of
        /// 25 and counting unchanged ones. After the stream is exhausted, unless deletes are
        /// disabled, deletions inferred by the detector are sent in batches too. CommitAsync runs
        /// only after every write succeeds; an exception skips it, and the finally block still
        /// disposes the detector.
        /// </summary>
        private async Task<bool> SyncWithChangeDetection(IEnumerable<object?> data, DataReaderInfo readerInfo, CancellationToken cancellationToken = default)
        {
            var changeDetector = GetChangeDetector(readerInfo.DataObjectPath.ToString(), _logger);

            try
            {
                var summary = new CacheSyncSummary();

                // These counters describe what the detector found, while summary counts what
                // AppNetwork reported; both are logged at the end.
                int newRecords = 0, updatedRecords = 0, unchangedRecords = 0, deletedRecords = 0;

                var changeDetectionResults = changeDetector.DetectChanges(data);

                var buffer = new List<ChangeDetectionResult>();


                foreach (var result in changeDetectionResults)
                {
                    // Result types other than Created, Updated and Unchanged fall through the
                    // switch and are neither counted nor sent.
                    switch (result.Type)
                    {
                        case ChangeDetectionResultType.Created:
                            newRecords++;
                            buffer.Add(result);
                            break;
                        case ChangeDetectionResultType.Updated:
                            updatedRecords++;
                            buffer.Add(result);
                            break;
                        case ChangeDetectionResultType.Unchanged:
                            unchangedRecords++;
                            break;
                    }

                    // Checked after every result, so a buffer reaching 25 is flushed at once;
                    // unchanged results leave the count as it is, and the remainder is flushed
                    // after the loop.
                    if (buffer.Count == RecordReadBatchSize)
                    {
                        await WriteToAppNetworkAsync(buffer, readerInfo, changeDetector, summary).ConfigureAwait(false);
                        buffer.Clear();
                    }
                }

                if (buffer.Any())
                {
                    await WriteToAppNetworkAsync(buffer, readerInfo, changeDetector, summary, cancellationToken).ConfigureAwait(false);
                }

                // Deletions are inferred only after DetectChanges has been fully enumerated above;
                // deletedRecords counts inferred deletes, not AppNetwork outcomes.
                if (!readerInfo.DisableDeletes)
                {
                    foreach (var deletedChangeDetectionResultChunk in changeDetector.InferDeletedObjectsFromChangeDetectedObjects().Batch(RecordReadBatchSize))
                    {
                        var deletedChangeDetectionResults = deletedChangeDetectionResultChunk.ToArray();
                        deletedRecords += deletedChangeDetectionResults.Length;
                        if (deletedChangeDetectionResults.Any())
                        {
                            await WriteToAppNetworkAsync(deletedChangeDetectionResults, readerInfo, changeDetector, summary).ConfigureAwait(false);
                        }
                    }
                }

                // Runs after all upsert and delete batches have been written and marked, and
                // before the summary is logged.
                await changeDetector.CommitAsync().ConfigureAwait(false);

                var update = $"Change detection system determined that there were {newRecords} new records, {updatedRecords} updated records, {unchangedRecords} unchanged records, and";

                update += readerInfo.DisableDeletes ? " deletes disabled" : $" {deletedRecords} deleted records";

                update += $" for object of type <{readerInfo.DataObjectPath}>.";

                _logger.LogInformation(update);

                _logger.LogInformation(
                    "App Network sync summary for {0}\nInserts: {1} successful, {2} no change, {3} failed\nUpdates: {4} successful, {5} no change, {6} failed\nDeletes: {7} successful, {8} no change, {9} failed",
                    readerInfo.DataObjectPath,
                    summary.SuccessfulInsertedRecords, summary.NoChangeInsertedRecords, summary.FailedInsertedRecords,
                    summary.SuccessfulUpdatedRecords, summary.NoChangeUpdatedRecords, summary.FailedUpdatedRecords,
                    summary.SuccessfulDeletedRecords, summary.NoChangeDeletedRecords, summary.FailedDeletedRecords);

                return (summary.FailedInsertedRecords > 0 || summary.FailedUpdatedRecords > 0 || summary.FailedDeletedRecords > 0);
            }
            finally
            {
                changeDetector?.Dispose();
            }
        }

        /// <summary>
        /// Sends one batch and, only on HTTP 200, parses the per-item results, updates the summary
        /// and marks the confirmed results as accepted in the detector. Any other status logs the
        /// code and body and leaves both the summary and the detector untouched.
        /// </summary>
        private async Task WriteToAppNetworkAsync(IList<ChangeDetectionResult> objects, DataReaderInfo readerInfo, IObjectChangeDetector changeDetector, CacheSyncSummary summary, CancellationToken cancellationToken = default)
        {
            var cacheRecordOperations = ConvertToSyncOperations(objects, readerInfo);

            var response = await _appNetworkClient.SyncChanges(
                _hostContext.GetSubscriber().UrlPart,
                readerInfo.DataObjectPath,
                cacheRecordOperations,
                OperationOrigin.PartnerApp,
                cacheRecordOperations.Any(a => a.Data is JToken) || UseNewtonsoft,
                cancellationToken: cancellationToken).ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.OK)
            {
                var successfulRecords = await TrackSuccessfulRecords(summary, response, objects).ConfigureAwait(false);

                try
                {
                    await changeDetector.MarkChangeDetectedResultAsAcceptedAsync(successfulRecords).ConfigureAwait(false);
                }
                catch (SqliteException ex)
                {
                    if (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
                    {
                        _logger.LogError("Unable to update change detector transaction, a duplicate object was found. This means that 2 or more objects have the same key in the record set");
                    }
                    else
                    {
                        _logger.LogError(ex, "While updating the change detector transaction a SQLite error ({0}) was encountered", ex.SqliteErrorCode);
                    }

                    // Rethrown so the error reaches RunDataReaderAsync's SQLite handlers, which
                    // skip the reader without committing the detector.
                    throw;
                }
            }

            if (response.StatusCode != HttpStatusCode.OK)
            {
                var responseContent = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

                _logger.LogError("An error was encountered when writing objects to AppNetwork. Status code: {0}, content: {1}", response.StatusCode, responseContent);
            }
        }

        /// <summary>
        /// Created and updated results become upserts of the object, deleted results become deletes
        /// keyed by UniqueValue with null data unless deletes are disabled, and anything else is
        /// dropped. TrackSuccessfulRecords pairs response item i with input i, which holds only
        /// while nothing is dropped, as with the Created/Updated buffer and with deleted results
        /// when deletes are enabled.
        /// </summary>
        private static SyncOperation[] ConvertToSyncOperations(IEnumerable<ChangeDetectionResult> changeDetectionResults, DataReaderInfo dataReaderInfo)
        {
            return changeDetectionResults.Select(result =>
            {
                switch (result.Type)
                {
                    case ChangeDetectionResultType.Created:
                    case ChangeDetectionResultType.Updated:
                        return new SyncOperation("upsert", result.Object);
                    case ChangeDetectionResultType.Deleted:
                        if (!dataReaderInfo.DisableDeletes)
                        {
                            return new SyncOperation("delete", result.UniqueValue, null);
                        }
                        return null;
                    default: return null;
                }
            }).Where(s => s != null).Select(s => s!).ToArray();
        }

        /// <summary>
        /// Walks the response items in order, adding each to the summary, and returns the results
        /// to accept. For inputs A, B and C with responses Success upsert, Failed upsert and Failed
        /// delete with 404, A and C are accepted and B stays unaccepted. ElementAt throws if the
        /// response has more items than the batch.
        /// </summary>
        private async Task<List<ChangeDetectionResult>> TrackSuccessfulRecords(CacheSyncSummary summary, HttpResponseMessage response, IList<ChangeDetectionResult> changeDetectionResults, CancellationToken cancellationToken = default)
        {
            var responses = await response.Content.ReadFromJsonAsync<SyncedItemResponse[]>(cancellationToken).ConfigureAwait(false);

            if (responses == null)
            {
                var ex = new Exception("App Network returned an unknown response shape");
                _logger.LogError(ex, "Response (Status Code '{0}') from App Network's sync endpoint could not be parsed", response.StatusCode);
                throw ex;
            }

            var objectsWrittenSuccessfully = new List<ChangeDetectionResult>(RecordReadBatchSize);
            for (int i = 0; i < responses.Length; i++)
            {
                summary.ProcessSyncItem(responses[i], _logger);

                // Status and operation are compared case-insensitively, a status other than Failed
                // counts as success, and a missing Error counts as not 404.
                if (responses[i].Status.Equals("Failed", StringComparison.OrdinalIgnoreCase))
                {
                    //we might need to remove the record from the cache DB, and we want to inform the auditor of the edge case we encountered.
                    if (!responses[i].Operation.Equals("Delete", StringComparison.OrdinalIgnoreCase) ||
                        responses[i].Error?.Code != 404)
                    {
                        continue;
                    }

                    // A delete that failed with 404 is accepted so the detector drops a record
                    // AppNetwork does not have.
                    var changeDetectionResult = changeDetectionResults.ElementAt(i);
                    _logger.LogWarning("Attempted to delete record ({ObjectIdentifier}) from AppNetwork that does not exist, this record will be removed from change detection database", changeDetectionResult.UniqueValue);
                }

                objectsWrittenSuccessfully.Add(changeDetectionResults.ElementAt(i));
            }

            return objectsWrittenSuccessfully;
        }

        /// <summary>
        /// Parses the per-item results of a plain sync and adds each to the summary; a body that
        /// parses to null is logged and thrown.
        /// </summary>
        private async Task UpdateCacheChangeSummary(CacheSyncSummary summary, HttpResponseMessage response, CancellationToken cancellationToken = default)
        {
            var responses = await response.Content.ReadFromJsonAsync<SyncedItemResponse[]>(cancellationToken).ConfigureAwait(false);

            if (responses == null)
            {
                var ex = new Exception("App Network returned an unknown response shape");
                _logger.LogError(ex, "Response (Status Code '{0}') from App Network's sync endpoint could not be parsed", response.StatusCode);
                throw ex;
            }

            foreach (var r in responses)
            {
                summary.ProcessSyncItem(r, _logger);
            }
        }
    }
}
