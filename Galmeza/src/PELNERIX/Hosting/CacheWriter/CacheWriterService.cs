/*
 * Pushes records from registered data readers to the cache through the app network client, one
 * reader at a time. Subclasses register reader types with RegisterDataReader. RunAsync resolves
 * each reader from the host's dependency container and handles those whose config enables upload.
 * Without change detection, every record is sent as an upsert in batches of 25. With change
 * detection, record keys and MD5 hashes are posted batch by batch to a change session, only new or
 * changed records are synced, and closing the session yields keys to delete. The token given to
 * RunAsync is kept in a field and passed to every later client and reader call.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PELNERIX.Hosting.Client;
using PELNERIX.Hosting.Client.AppNetwork;
using PELNERIX.Hosting.Client.AppNetwork.Models;
using PELNERIX.Hosting.SystemInterface;
using Microsoft.Extensions.Logging;

namespace PELNERIX.Hosting.CacheWriter;

public class CacheWriterService
{
    private readonly IHostContext _hostContext;
    private readonly IHostConnectionContext _hostConnectionContext;
    private readonly ILogger<CacheWriterService> _logger;
    private readonly IAppNetworkClient _appNetworkClient;
    /// <summary>
    /// Set by RunAsync before any sync starts; the sync methods read it instead of taking a token
    /// parameter, so they must only run from RunAsync.
    /// </summary>
    private CancellationToken _cancellationToken;
    /// <summary>
    /// Filled by RegisterDataReader and processed by RunAsync in the same order.
    /// </summary>
    private readonly List<DataReaderInfo> _readerObjects = [];

    /// <summary>
    /// Protected, so only a subclass can create the service, and it is the subclass that registers
    /// readers.
    /// </summary>
    protected CacheWriterService(
        IHostContext hostContext,
        ILogger<CacheWriterService> logger,
        IAppNetworkClient appNetworkClient,
        IHostConnectionContext hostConnectionContext
    )
    {
        _hostContext = hostContext;
        _logger = logger;
        _appNetworkClient = appNetworkClient;
        _hostConnectionContext = hostConnectionContext;
    }

    /// <summary>
    /// Upper size of each batch of upserts or hashes. For example, 60 records give batches of 25,
    /// 25 and 10.
    /// </summary>
    private const int RecordReadBatchSize = 25;

    /// <summary>
    /// Gives the unique key of each record posted with change detection. The base has none, so a
    /// subclass must override it before any reader uses change detection.
    /// </summary>
    protected virtual IKeyResolver? GetKeyResolver(string dataObjectPointer)
    {
        // The throw happens inside RunAsync's try block, so a reader using change detection is
        // logged as failed and the next reader still runs.
        throw new Exception("Not implemented");
    }

    protected void RegisterDataReader<TReader>(
        string fullyQualifiedDataObjectPath,
        ICacheWriterObjectConfig config,
        DataReaderSettings dataReaderSettings
    ) where TReader : IDataReader
    {
        // Only the type and settings are stored here; the reader instance is requested from the
        // container later in RunAsync, so TReader has to be resolvable there by then.
        _readerObjects.Add(
            new DataReaderInfo(
                typeof(TReader),
                new DataObjectPath(fullyQualifiedDataObjectPath),
                config,
                dataReaderSettings.UseChangeDetection,
                dataReaderSettings.DisableDeletes,
                null
            )
        );
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;

        var container = _hostContext.GetDependencyContainer();

        foreach (var readerInfo in _readerObjects)
        {
            // Cancellation is checked only between readers; a reader already running stops only as
            // far as its calls honor the token.
            if (_cancellationToken.IsCancellationRequested)
            {
                break;
            }

            // A null Config or an UploadObject that is false or null skips the reader; only an
            // explicit true uploads.
            if (readerInfo.Config?.UploadObject != true)
            {
                continue;
            }

            // Any exception from one reader, cancellation included, is logged here and the loop
            // moves on; a requested cancellation then ends the loop at the next check.
            try
            {
                var legacyDataReader = (IDataReader)container.GetService(readerInfo.Type)!;

                _logger.LogInformation(
                    "Writing <{DataObjectPointer}> data objects to cache",
                    readerInfo.DataObjectPath
                );

                if (!readerInfo.UseChangeDetection)
                {
                    await SyncWithoutChangeDetection(legacyDataReader, readerInfo);
                    continue;
                }

                await SyncWithChangeDetection(legacyDataReader, readerInfo);
            }
            catch (Exception exception)
            {
                _logger.LogError(
                    exception,
                    "An error occurred while executing a data reader for data object {DataObjectPath}",
                    readerInfo.DataObjectPath
                );
            }
        }
    }

    /// <summary>
    /// The hash covers the record's JSON form, so equal hashes across runs require identical
    /// serialized output. BitConverter.ToString writes uppercase hex pairs joined by dashes,
    /// turning the 16-byte digest into a 47-character string.
    /// </summary>
    private static string CreateMd5Hash(object record)
    {
        byte[] inputBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(record));
        return BitConverter.ToString(MD5.Create().ComputeHash(inputBytes));
    }

    /// <summary>
    /// This function will write all of the records to cache, without performing change detection, which means all records will be
    /// written to the cache regardless of change
    /// </summary>
    private async Task SyncWithoutChangeDetection(IDataReader legacyDataReader, DataReaderInfo readerInfo)
    {
        // Each batch of at most 25 records becomes one SyncChanges call made of upserts.
        var batchedRecords = (await legacyDataReader.GetDataAsync(_cancellationToken)).Batch(RecordReadBatchSize);

        foreach (var recordBatch in batchedRecords)
        {
            List<SyncOperation> operations = recordBatch
                .Select(record => new SyncOperation("upsert", record))
                .ToList();

            await _appNetworkClient.SyncChanges(
                _hostContext.GetSubscriber().UrlPart,
                readerInfo.DataObjectPath,
                operations,
                OperationOrigin.PartnerApp,
                false,
                _cancellationToken
            );
        }

        _logger.LogInformation(
            "Completed writing <{DataObjectPointer}> data objects to cache",
            readerInfo.DataObjectPath
        );
    }

    /// <summary>
    /// This function will write all of the records to cache with change detection, which means that it will determine if any
    /// of the records have changed between the previous and current run of the cache writer. By default it
    /// will also handle deletes of records, for cases when a record exists in the cache but no longer exists in the legacy database.
    /// </summary>
    private async Task SyncWithChangeDetection(IDataReader legacyDataReader, DataReaderInfo readerInfo)
    {
        IEnumerable<object> records = await legacyDataReader.GetDataAsync(_cancellationToken);
        // The same resolver supplies the keys posted with the hashes and later matches detected
        // changes back to records, so it must give the same key for a record both times.
        IKeyResolver keyResolver = GetKeyResolver(readerInfo.DataObjectPath.ToString())!;

        int newRecords = 0;
        int updatedRecords = 0;
        int unchangedRecords = 0;

        // One session spans all batches of this reader; its SessionId goes with every batch and
        // with the close.
        WrappedHttpResponse<CreateChangeSessionResponse> createSessionResponse = await _appNetworkClient
            .CreateChangeSession(_hostContext.GetSubscriber().UrlPart, readerInfo.DataObjectPath.ToString(), _cancellationToken)
            .ConfigureAwait(false);

        // On failure nothing is written for this reader, and the method returns normally, so
        // RunAsync continues with the next reader.
        if (!createSessionResponse.Successful || createSessionResponse.Data == null)
        {
            _logger.LogError("Unable to create change session ({0})", createSessionResponse.StatusCode);
            return;
        }

        // All records are read before the session opens; batching only splits the requests. Each
        // batch is listed once, as it is enumerated again to find the records the changes name.
        var batchedRecords = records.Batch(RecordReadBatchSize).Select(batch => batch.ToList());

        foreach (var recordBatch in batchedRecords)
        {
            // Only key and hash pairs are posted; the record data is sent afterwards, and only for
            // changed records.
            List<SessionChange> batchedRecordHashes = new List<SessionChange>(RecordReadBatchSize);
            foreach (var record in recordBatch)
            {
                batchedRecordHashes.Add(
                    new SessionChange
                    {
                        Key = keyResolver.ResolveKeyForObject(record),
                        Hash = CreateMd5Hash(record)
                    }
                );
            }

            var postChangesResponse = await _appNetworkClient.PostChangesToSession(
                _hostContext.GetSubscriber().UrlPart,
                readerInfo.DataObjectPath.ToString(),
                createSessionResponse.Data.SessionId,
                batchedRecordHashes,
                _cancellationToken
            ).ConfigureAwait(false);

            // Returning here skips CloseChangeSession, so no deletes are sent and no summary is
            // logged, though batches synced earlier remain written.
            if (!postChangesResponse.Successful || postChangesResponse.Data == null)
            {
                _logger.LogError("Failed to detect changes ({0})", postChangesResponse.StatusCode);
                return;
            }

            List<SyncOperation> updatedData = new List<SyncOperation>(RecordReadBatchSize);

            // "NEW" maps to insert and "CHANGE" to update; any other result counts as unchanged
            // and sends nothing. A batch with 3 NEW, 2 CHANGE and 20 other results yields five
            // operations.
            foreach (DetectedChange detectedChange in postChangesResponse.Data)
            {
                string syncOperationType;

                if (detectedChange.Result == "NEW")
                {
                    syncOperationType = "insert";
                    newRecords++;
                }
                else if (detectedChange.Result == "CHANGE")
                {
                    syncOperationType = "update";
                    updatedRecords++;
                }
                else
                {
                    unchangedRecords++;
                    continue;
                }

                // The record sent with the operation is the one in the batch with the change's key;
                // when none has it, this throws and the reader's run ends.
                updatedData.Add(new SyncOperation(syncOperationType, detectedChange.Key, recordBatch.First(f => keyResolver.ResolveKeyForObject(f) == detectedChange.Key)));
            }

            // Called once per batch, even when no change was detected and the list is empty.
            await _appNetworkClient.SyncChanges(
                _hostContext.GetSubscriber().UrlPart,
                readerInfo.DataObjectPath,
                updatedData,
                OperationOrigin.PartnerApp,
                false,
                _cancellationToken
            );
        }

        // The close comes only after every batch has been posted; its response holds the delete
        // candidates and their total.
        var closeResponse = await _appNetworkClient
            .CloseChangeSession(
                _hostContext.GetSubscriber().UrlPart,
                readerInfo.DataObjectPath.ToString(),
                createSessionResponse.Data.SessionId,
                _cancellationToken
            );

        if (!closeResponse.Successful || closeResponse.Data == null)
        {
            _logger.LogError("Unable to close change session ({0})", closeResponse.StatusCode);
            return;
        }

        // Deletes are skipped when disabled or when Total is zero. Otherwise each item's "key"
        // property becomes a delete operation, and all of them go out in a single SyncChanges call
        // rather than in batches of 25.
        if (!readerInfo.DisableDeletes && closeResponse.Data.Total > 0)
        {
            List<SyncOperation> deletedSyncOperations = new List<SyncOperation>(RecordReadBatchSize);
            deletedSyncOperations.AddRange(
                closeResponse.Data.Items.Select(
                    delete => new SyncOperation(
                        "delete",
                        delete.RootElement.GetProperty("key").GetString()!
                    )
                )
            );

            await _appNetworkClient.SyncChanges(
                _hostContext.GetSubscriber().UrlPart,
                readerInfo.DataObjectPath,
                deletedSyncOperations,
                OperationOrigin.PartnerApp,
                false,
                _cancellationToken
            );
        }

        _logger.LogInformation("Data reader for {DataObjectPath} complete", readerInfo.DataObjectPath);
        // The deleted figure is the session's Total, reported whether or not delete operations
        // were sent.
        _logger.LogInformation(
            "Summary of run: {NewRecords} new records, {UpdatedRecords} updated records, {DeletedRecords} deleted records, {UnchangedRecords} unchanged records",
            newRecords,
            updatedRecords,
            closeResponse.Data.Total,
            unchangedRecords
        );

        if (readerInfo.DisableDeletes)
        {
            _logger.LogInformation("Deletes are disabled, no requests will be made for deletion");
        }
    }
}
