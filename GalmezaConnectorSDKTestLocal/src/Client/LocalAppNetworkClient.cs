/*
 * Implements the app network client interface against a local test data source, a validator and a
 * cache repository rather than a remote service. SyncChanges checks the data path, builds a cache
 * sync context, rejects repeated keys and passes every other operation to the validator, returning
 * the collected results as JSON. CloseoutAction checks an action outcome's data against a JSON
 * schema chosen by its status and returns OK or a 400 with error details. GetQueuedActions and
 * GetDataObjectByPath return test data, and the remaining members throw NotSupportedException.
 * Data object ids come from hashing path text, so the same text gives the same id.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using PELNERIX.Hosting;
using PELNERIX.Hosting.CacheWriter;
using PELNERIX.Hosting.Client;
using PELNERIX.Hosting.Client.AppNetwork;
using PELNERIX.Hosting.Client.AppNetwork.Models;
using PELNERIX.Hosting.SystemInterface;
using Json.Schema;
using Json.Schema.Serialization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Galmeza.Connector.SDK.Client.AppNetwork;
using Galmeza.Connector.SDK.Test.Local.Client.Cache;
using Galmeza.Connector.SDK.Test.Local.Client.Validation;
using Json.Pointer;
using PELNERIX.Hosting.Action;
using System.Security.Cryptography;
using System.Linq;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Galmeza.Connector.SDK.Test.Local.Client;

public class LocalAppNetworkClient : IAppNetworkClient
{
    /// <summary>
    /// Supplies path lookups, data object and action response schemas, and queued action test data.
    /// </summary>
    private readonly ITestDataSource _testDataSource;
    private readonly IAppNetworkServerValidator _validator;
    /// <summary>
    /// Used here only to check the database for the partition key before a sync runs.
    /// </summary>
    private readonly ICacheRepository _cacheRepository;
    private readonly ILogger<LocalAppNetworkClient> _logger;

    public LocalAppNetworkClient(ITestDataSource testDataSource,
        IAppNetworkServerValidator validator, ICacheRepository cacheRepository,
        ILogger<LocalAppNetworkClient> logger)
    {
        _testDataSource = testDataSource;
        _validator = validator;
        _cacheRepository = cacheRepository;
        _logger = logger;
    }

    public async Task<HttpResponseMessage> SyncChanges(
        string subscriberUrl,
        DataObjectPath dataObjectPath,
        IEnumerable<SyncOperation> syncOperations,
        OperationOrigin operationOrigin = OperationOrigin.PartnerApp,
        bool useNewtonsoft = false,
        CancellationToken cancellationToken = default)
    {
        // An unresolvable path returns 400 straight away, before the cache or the validator is
        // touched.
        if (!_testDataSource.LookupActionHandlerPath(dataObjectPath))
        {
            return new HttpResponseMessage
            {
                StatusCode = HttpStatusCode.BadRequest,
                Content = new StringContent($"The data path provided to sync changes cannot be resolved in the local development environment: '{dataObjectPath}'")
            };
        }
        
        // The workspace id and partition key are fixed, so every local sync shares one partition.
        // The id is hashed from the path text and matches GetDataObjectByPath when both receive
        // the same text.
        var syncContext = new CacheSyncContext
        {
            WorkspaceId = 123, 
            PartitionKey = Guid.Empty.ToString(),
            DataObjectId = ConvertStringToNumber(dataObjectPath.ToString()),
            DataObjectKey = dataObjectPath.DataObjectCode
        };

        var operationResults = new List<SyncedItemResponse>();
        var encounteredKeys = new HashSet<string>();
        // The schema is looked up by the data object code alone, not by the full path.
        var schema = _testDataSource.GetDataObjectSchema(dataObjectPath.DataObjectCode); 

        // Awaited before the loop so the database check finishes before any operation is
        // validated.
        await _cacheRepository.ValidateExistingDatabase(syncContext.PartitionKey);

        foreach (var op in syncOperations)
        {
            // Keys are recorded unescaped below, so the duplicate check compares the unescaped
            // form.
            if (!string.IsNullOrWhiteSpace(op.Key) && encounteredKeys.Contains(Uri.UnescapeDataString(op.Key)))
            {
                // The key is expected as "name/value". The text before the first '/' is the key
                // name, and the text after it is the value used in the message; a key without '/'
                // is all name.
                var failedKey = op.Key.Split('/')[0];
                // For example "id/42" gives name "id" and value "42", while "id" alone gives name
                // "id" and an empty value.
                var failedKeyValue = op.Key.Contains('/') ? op.Key[(op.Key.IndexOf('/') + 1)..] : string.Empty;
                // The duplicate gets a Failed result with a 409 code in its error.
                operationResults.Add(new SyncedItemResponse
                {
                    Operation = op.Operation,
                    Status = ApiStatus.Failed.ToString(),
                    Keys = new[] { op.Key },
                    Error = new SyncItemError {
                        Code = (int)HttpStatusCode.Conflict, 
                        Message = $"Exception Occurred while processing {Galmeza.Connector.SDK.Client.AppNetwork.UpdateOperation.Delete} Operation." ,
                        Details = new[] {
                            new SyncItemErrorDetail
                            {
                                Message = $"Key {failedKey} with value {failedKeyValue} cannot appear multiple times in the request.",
                                Target = "Key value"
                            }
                        }
                    }
                });
                // Skipping the validator means only the first occurrence of a key is processed;
                // later repeats are reported and dropped.
                continue;
            }

            if (!string.IsNullOrWhiteSpace(op.Key))
            {
                // The key is overwritten on the operation itself, so the validator sees the
                // unescaped form. Because of this, "a%2Fb" followed by "a/b" is caught as a
                // duplicate.
                op.Key = Uri.UnescapeDataString(op.Key);
                encounteredKeys.Add(op.Key);
            }
            
            // Every operation not reported as a duplicate above is passed to the validator and
            // gets a result appended.
            operationResults.Add(await _validator.ProcessOperation(schema, op, syncContext));
        }

        // No status code is set, so the message keeps HttpResponseMessage's default of 200 even
        // when some items failed; each item's own Status carries the failure. Results are in the
        // same order as the input operations.
        return new HttpResponseMessage
        {
            Content = JsonContent.Create(operationResults)
        };
    }

    public Task<WrappedHttpResponse<QueuedActions>> GetQueuedActions(string urlPart, string actionPath, CancellationToken cancellationToken = new CancellationToken())
    {
        // urlPart and actionPath are ignored; the same test data is returned with status 200.
        var data = _testDataSource.GetTestQueuedData();
        return Task.FromResult(new WrappedHttpResponse<QueuedActions>
        {
            Data = data,
            Successful = true,
            StatusCode = 200
        });
    }

    public Task<HttpResponseMessage> CloseoutAction(
        Guid actionInstanceId, 
        object outcome,
        string jobId,
        bool useNewtonsoft = false, 
        bool skipSchemaValidation = false,
        CancellationToken cancellationToken = new CancellationToken())
    {
        if(useNewtonsoft)
            throw new Exception("Newtonsoft is currently not supported in local runs.");
        
        // A null outcome or any type other than ActionHandlerOutcome fails this cast and throws.
        var strongTyped = outcome as ActionHandlerOutcome;
        if (strongTyped is null)
        {
            throw new Exception("Local development failed, the closeout payload is not expected type of " +
                                typeof(ActionHandlerOutcome).FullName);
        }

        // Enum.TryParse is case-sensitive here and also accepts numeric strings. The parsed status
        // selects which response schema applies.
        if (!Enum.TryParse<ActionStatus>(strongTyped.Status, out var actionStatus))
        {
            throw new Exception("Local development failed, the status provided is not a valid status: " +
                                strongTyped.Status);
        }

        // The schema is fetched before the skip check, so an unknown status still throws even when
        // validation is skipped.
        var schema = _testDataSource.GetActionResponseSchema(actionStatus);

        // Null data is serialized as an empty object, so the parse succeeds and the schema is
        // evaluated against "{}".
        var document = JsonDocument.Parse(useNewtonsoft
            ? JsonConvert.SerializeObject(strongTyped.Data)
            : JsonSerializer.Serialize(strongTyped.Data ?? new object()));
        
        // The output is logged before any validation, so it appears whether the outcome is
        // skipped, valid or invalid.
        _logger.LogInformation("Action ({ActionInstanceId}) output:\n{Output}", actionInstanceId, JsonSerializer.Serialize(document, new JsonSerializerOptions
        {
            WriteIndented = true
        }));

        // When validation is skipped, the result is a bare OK with no content.
        if (skipSchemaValidation)
        {
            return Task.FromResult(new HttpResponseMessage
            {
                StatusCode = HttpStatusCode.OK
            });
        }
        
        // List output gives a flat set of result nodes, each with its own instance location, which
        // the error details below are built from.
        var results = schema.Evaluate(document, new EvaluationOptions
        {
            OutputFormat = OutputFormat.List
        });
        var response = new HttpResponseMessage
        {
            StatusCode = results.IsValid
                ? HttpStatusCode.OK
                : HttpStatusCode.BadRequest
        };
        if (results.IsValid)
            return Task.FromResult(response);

        // Only nodes that carry errors become details. Each detail takes the node's first error
        // message and uses its JSON pointer location, such as "/items/0", as the target.
        var failures = results.Details.Where(x => x.HasErrors);
        
        var error = new SyncedItemResponse
        {
            Status = ApiStatus.Failed.ToString(),
            Operation = ApiOperation.UpdateAction.ToString(),
            Error = new SyncItemError
            {
                Code = (int)HttpStatusCode.BadRequest,
                Message = $"A bad request was received.",
                Details = failures.Select(e => new SyncItemErrorDetail
                {
                    Message = e.Errors!.First().Value,
                    Target = e.InstanceLocation.ToString()
                }).ToArray()
            }
        };
        var options = new JsonSerializerOptions
        {
#pragma warning disable SYSLIB0020
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
#pragma warning restore SYSLIB0020
        };
        response.Content = JsonContent.Create(error, options: options);
        return Task.FromResult(response);
    }

    public Task<WrappedHttpResponse<DataObject>> GetDataObjectByPath(
        string dataObjectPath,
        CancellationToken cancellationToken = new CancellationToken())
    {
        // UrlPart is the last '/'-separated segment, so "a/b/c" gives "c" and a trailing slash as
        // in "a/b/" gives an empty string.
        return Task.FromResult(new WrappedHttpResponse<DataObject>
        {
            StatusCode = (int)HttpStatusCode.OK,
            Successful = true,
            Data = new DataObject
            {
                Id = ConvertStringToNumber(dataObjectPath),
                UrlPart = dataObjectPath.Split("/").LastOrDefault() ?? dataObjectPath
            }
        });
    }
    
    private static int ConvertStringToNumber(string target)
    {
        // The 16-byte MD5 digest is cut to its first 8 bytes, which are read as an Int64 in the
        // machine's byte order.
        var hashAsLongInteger = BitConverter.ToInt64(MD5.HashData(Encoding.UTF8.GetBytes(target)));
        // Values above int.MaxValue are reduced modulo int.MaxValue. For example, 4294967301 %
        // 2147483647 gives 7. Other values are cast directly, and that unchecked cast keeps only
        // the low 32 bits, so the result can be negative.
        return hashAsLongInteger > int.MaxValue ? (int) (hashAsLongInteger % int.MaxValue) : (int) hashAsLongInteger;
    }

    public Task<HttpResponseMessage> UpdateCacheRecord(
        string subscriberUrlPart, 
        string dataObjectPath,
        Guid cosmosId, 
        object payload, 
        bool useNewtonsoft = false,
        CancellationToken cancellationToken = new CancellationToken())
    {
        // Both UpdateCacheRecord overloads and CreateCacheRecord throw at once, so local runs
        // cannot write cache records through this client.
        throw new NotSupportedException("Updating cache records is currently not supported in local runs.");
    }

    public Task<HttpResponseMessage> UpdateCacheRecord(
        string subscriberUrlPart, 
        string dataObjectPath,
        string key,
        string keyValue, 
        object payload,
        bool useNewtonsoft = false,
        CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotSupportedException("Updating cache records is currently not supported in local runs.");
    }

    public Task<HttpResponseMessage> CreateCacheRecord(
        string subscriberUrlPart, 
        string dataObjectPath,
        object payload,
        bool useNewtonsoft = false,
        CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotSupportedException("Creating cache records is currently not supported in local runs.");
    }

    public Task<WrappedHttpResponse<bool>> SubscriberHasQueuedActions(string urlPart, string partnerCode, string module, string version,
        CancellationToken cancellationToken = new CancellationToken())
    {
        // Local runs cannot ask whether queued actions exist; callers must use GetQueuedActions
        // instead.
        throw new NotSupportedException("Checking for queued actions is currently not supported in local runs.");
    }

    public Task<WrappedHttpResponse<QueuedAction>> GetQueuedAction(Guid actionInstanceId,
        CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("Getting a single queued action is currently not supported in local runs.");
    }

    public Task<WrappedHttpResponse<QueueActionResponse>> QueueAction(
        string urlPart, 
        ActionPath actionPath, 
        object input, 
        bool useNewtonsoft = false, 
        CancellationToken cancellationToken = default)
    {
        throw new NotSupportedException("Queueing actions is currently not supported in local runs.");
    }

    public Task<WrappedHttpResponse<CreateChangeSessionResponse>> CreateChangeSession(string subscriberUrlPart, string dataObjectPath,
        CancellationToken cancellationToken = new CancellationToken())
    {
        // All three change session members throw, so no session can be opened, posted to or closed
        // locally.
        throw new NotSupportedException("Change sessions are currently not supported in local runs.");
    }

    public Task<WrappedHttpResponse<PELNERIX.Hosting.Client.PaginatedResponse<System.Text.Json.JsonDocument>>> CloseChangeSession(string subscriberUrlPart, string dataObjectPath, Guid sessionId,
        CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotSupportedException("Change sessions are currently not supported in local runs.");
    }

    public Task<WrappedHttpResponse<List<DetectedChange>>> PostChangesToSession(string subscriberUrl, string dataObjectPath, Guid sessionId,
        IEnumerable<SessionChange> changes, CancellationToken cancellationToken = new CancellationToken())
    {
        throw new NotSupportedException("Change sessions are currently not supported in local runs.");
    }

    public Task<HttpResponseMessage> GetNextActionInstance(string actionPath, int subscriberId, Guid jobId,
        CancellationToken cancellationToken = default)
    {
        // Like the members above, this throws before using any argument.
        throw new NotSupportedException("Getting the next action instance is currently not supported in local runs.");
    }
}
