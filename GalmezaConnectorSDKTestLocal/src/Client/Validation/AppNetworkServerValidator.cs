/*
 * Validates one sync operation against a test cache and then applies it. ProcessOperation checks
 * the key shape and short-circuits deletes whose record is absent. It then turns the payload into
 * a JsonDocument and looks up existing records by the data object keys resolved from that payload.
 * Schema, reserved-name and lookup-consistency checks run next, and only then does the operation
 * go to the cache repository. Each check is a Try-style helper that hands back a filled
 * SyncedItemResponse, which ProcessOperation returns at once; the helpers share and mutate the
 * same SyncOperation (Operation narrowed from upsert, Key built or rewritten, a delete's Data
 * replaced by the stored record).
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Nodes;
using PELNERIX.Hosting;
using PELNERIX.Hosting.Client.AppNetwork.Models;
using PELNERIX.Hosting.CacheWriter;
using Json.Schema;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Test.Local.Client.Cache;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace Galmeza.Connector.SDK.Test.Local.Client.Validation;

public class AppNetworkServerValidator : IAppNetworkServerValidator
{
    /// <summary>
    /// Supplies the data object key definitions, each a UrlPart plus ordered PropertyNames, for the
    /// context's DataObjectKey; it is queried again by each step that needs them.
    /// </summary>
    private readonly ITestDataSource _testDataSource;
    /// <summary>
    /// Runs both the key lookups and the final insert, update or delete against the cache.
    /// </summary>
    private readonly ICacheRepository _cacheRepository;

    public AppNetworkServerValidator(ITestDataSource testDataSource, ICacheRepository cacheRepository)
    {
        _testDataSource = testDataSource;
        _cacheRepository = cacheRepository;
    }

    /// <summary>
    /// Steps run in a fixed order. Key validation and the delete exit come before the payload is
    /// parsed, because a delete that continues takes its payload from the cache. The
    /// existing-record lookup comes before the schema checks, because it decides what an upsert
    /// becomes. Validation failures return a Failed response instead of throwing.
    /// </summary>
    public async Task<SyncedItemResponse> ProcessOperation(JsonSchema schema, SyncOperation syncOperation, CacheSyncContext syncContext)
    {
        // For update and delete this guarantees Key is non-null, which CanEarlyExitOnDelete relies
        // on when it splits the key.
        if (!IsSyncOperationKeyValid(syncOperation, syncContext, out var response))
        {
            return response;
        }

        var dataObjectKeys = _testDataSource.GetDataObjectKeys(syncContext.DataObjectKey);

        // A delete either ends here (unknown key code, or nothing to delete) or continues with
        // syncOperation.Data replaced by the stored record, so the steps below rebuild key lookups
        // from that record.
        if (CanEarlyExitOnDelete(syncOperation, dataObjectKeys, syncContext, schema, out response))
        {
            return response;
        }

        // Newtonsoft tokens are serialized with Newtonsoft so the text is the token's own JSON;
        // either way the text is re-read as a JsonDocument, giving the later checks one
        // representation to work on.
        var stringRepresentation = syncOperation.Data is JToken
            ? JsonConvert.SerializeObject(syncOperation.Data)
            : JsonSerializer.Serialize(syncOperation.Data);

        var operationPayload = JsonSerializer.Deserialize<JsonDocument>(stringRepresentation);
        // Check keys
        var keys = dataObjectKeys.ResolveKeysForLookup(JsonSerializer.Deserialize<JsonNode>(operationPayload));

        if (string.IsNullOrWhiteSpace(syncOperation.Key) && keys.Any())
        {
            var key = keys.First();
            syncOperation.Key = key.Key + "/" + string.Join('/', key.Value.Select(s => s.Item2));
        }
        

        // See if any exist in cache
        var lookupByKeyOperation = new LookupByKeysOperation
        {
            PartitionKey = syncContext.PartitionKey,
            DataObjectId = syncContext.DataObjectId,
            WorkspaceId = syncContext.WorkspaceId,
            Keys = dataObjectKeys.ResolveKeysForLookup(JsonSerializer.Deserialize<JsonNode>(operationPayload))
        };

        // Looks up cached records by the resolved keys within the context's partition, data object
        // and workspace; its result drives the upsert choice, the conflict checks and the update
        // key.
        var matchingKeysResponse = await _cacheRepository.ExecuteOperation(lookupByKeyOperation);

        // Only a 500 status fails the operation outright; other unsuccessful lookups continue and
        // are read as no matching record.
        if (matchingKeysResponse.StatusCode == 500)
        {
            return new SyncedItemResponse
            {
                Status = "Failed",
                Keys = [syncOperation.Key],
                Operation = syncOperation.Operation,
                Error = new SyncItemError { Code = 500, Message = "Internal server error" }
            };
        }

        // A response of any other type is treated as an unsuccessful lookup, so an upsert becomes
        // an insert and an update or delete later fails with 404.
        if (matchingKeysResponse is not CacheRepositoryResponse<IEnumerable<CacheRecord>> matchKeysResponse)
        {
            matchKeysResponse = new CacheRepositoryResponse<IEnumerable<CacheRecord>>
            {
                Successful = false
            };
        }

        // Upsert is resolved from the lookup's success flag alone: a successful lookup makes it an
        // update whatever the number of matches, and IsOperationValidBasedOnLookup then requires
        // exactly one match.
        if (string.Equals(syncOperation.Operation, "upsert", StringComparison.OrdinalIgnoreCase))
        {
            syncOperation.Operation = !matchKeysResponse.Successful ? "insert" : "update";
        }

        // Validate schema
        if (!IsSyncOperationPayloadValidSchema(schema, syncOperation, operationPayload, out response))
        {
            return response;
        }

        // Validate no reserved fields
        if (!IsNotUsingReservedPropertyNames(syncOperation, operationPayload, out response))
        {
            return response;
        }

        // Validate Operation
        if (!IsOperationValidBasedOnLookup(syncOperation, matchKeysResponse, out response))
        {
            return response;
        }

        // Early exit on update if nothing has changed
        if (syncOperation.Operation.Equals("update", StringComparison.CurrentCultureIgnoreCase)
            && matchKeysResponse.Data != null && matchKeysResponse.Data.Count() == 1
            && matchKeysResponse.Data.First().DataHash ==
            JsonSerializer.Serialize(syncOperation.Data).ToMd5())
        {
            // Reached only when the single matched record's stored DataHash equals the MD5 of the
            // System.Text.Json serialization of Data. The cache is left untouched, the response
            // keeps the caller's key rather than the cache id, and CacheChangeOccurred is not set.
            return new SyncedItemResponse
            {
                Keys = [syncOperation.Key],
                Operation = syncOperation.Operation,
                Status = "Success"
            };
        }

        // Perform operation against cache repo
        var result = await _cacheRepository.ExecuteOperation(syncOperation.ToCacheOperation(syncContext, 
                                 matchKeysResponse.Data?.FirstOrDefault()));

        // Insert and update responses report the key as "__velrilinId/{cache id}", replacing any
        // business key the caller sent.
        if (string.Equals(syncOperation.Operation, "insert", StringComparison.OrdinalIgnoreCase) && result is CacheRepositoryResponse<Guid> insertResponse)
        {
            // Applies only when the repository returns a Guid response; otherwise the key stays as
            // sent or as built above.
            syncOperation.Key = "__velrilinId/" + insertResponse.Data;
        }

        // Update takes the Id of the record the lookup matched, not a value returned by the write.
        if (string.Equals(syncOperation.Operation, "update", StringComparison.OrdinalIgnoreCase))
        {
            // Always update the key value to the cache key value
            syncOperation.Key = "__velrilinId/" + matchKeysResponse.Data!.First().Id;
        }

        // CacheChangeOccurred mirrors whether the write succeeded, while Status is Success either
        // way.
        response = new SyncedItemResponse
        {
            Keys = syncOperation.Key != null ? [syncOperation.Key] : [],
            Status = "Success",
            Operation = syncOperation.Operation,
            CacheChangeOccurred = result.Successful
        };

        return response;
    }

    

    /// <summary>
    /// Deletes are not checked, since by this point their Data is the stored record; every other
    /// operation must satisfy the data object's schema.
    /// </summary>
    private bool IsSyncOperationPayloadValidSchema(JsonSchema schema, SyncOperation syncOperation, JsonDocument operationPayload, [NotNullWhen(false)] out SyncedItemResponse? response)
    {
        response = null;

        if (syncOperation.Operation.Equals("delete", StringComparison.CurrentCultureIgnoreCase))
            return true; // Skip for deletions
        
        // List output flattens the evaluation into one result per location, which
        // ToSyncOperationErrorDetails turns into one detail per error message.
        var evaluation = schema.Evaluate(operationPayload, new EvaluationOptions
        {
            OutputFormat = OutputFormat.List
        });

        if (evaluation.IsValid)
        {
            return true;
        }

        response = new SyncedItemResponse
        {
            Operation = syncOperation.Operation,
            Status = "Failed",
            Keys = syncOperation.Key != null ? [syncOperation.Key] : [],
            Error = new SyncItemError
            {
                Code = 400,
                Message = "Provided data does not validate against schema",
                Details = ToSyncOperationErrorDetails(evaluation.Details).ToArray()
            }
        };

        return false;
    }

    /// <summary>
    /// Only updates and deletes need a key. The key has the form "{UrlPart}/{value}/...", with one
    /// value per key property; the "__velrilin" prefix is accepted without a matching data object
    /// key.
    /// </summary>
    private bool IsSyncOperationKeyValid(SyncOperation syncOperation, CacheSyncContext syncContext, [NotNullWhen(false)] out SyncedItemResponse? response)
    {
        response = null;
        
        // Inserts and upserts pass without a key, since ProcessOperation can build one from the
        // payload.
        if (!syncOperation.Operation.Equals("update", StringComparison.CurrentCultureIgnoreCase)
            && !syncOperation.Operation.Equals("delete", StringComparison.CurrentCultureIgnoreCase))
            return true; // Only check for updates and deletes
        
        if (syncOperation.Key == null)
        {
            response = new SyncedItemResponse
            {
                Operation = syncOperation.Operation,
                Status = "Failed",
                Keys = syncOperation.Key != null ? [syncOperation.Key] : [],
                Error = new SyncItemError
                {
                    Code = 400,
                    Message = "Key is required for Update and Delete operations"
                }
            };

            return false;
        }

        // Validate Key
        var dataObjectKeyCode = syncOperation.Key.Split("/").FirstOrDefault();
        // Split always yields at least one element, so the code is the text before the first
        // slash; a key such as "/42" gives a blank code and fails here.
        if (string.IsNullOrWhiteSpace(dataObjectKeyCode))
        {
            response = new SyncedItemResponse
            {
                Operation = syncOperation.Operation,
                Status = "Failed",
                Keys = syncOperation.Key != null ? [syncOperation.Key] : [],
                Error = new SyncItemError
                {
                    Code = 400,
                    Message = "Invalid key structure provided {DataObjectKeyCode}/{KeyValue}"
                }
            };

            return false;
        }

        // SingleOrDefault throws if two key definitions share this UrlPart.
        var dataObjectKey = _testDataSource.GetDataObjectKeys(syncContext.DataObjectKey)
            .SingleOrDefault(x => x.UrlPart == dataObjectKeyCode);

        // The "__velrilin" code skips the definition check and, with dataObjectKey left null, the
        // property-count check below as well.
        if (dataObjectKey == null && dataObjectKeyCode != "__velrilin")
        {
            response = new SyncedItemResponse()
            {
                Operation = syncOperation.Operation,
                Status = "Failed",
                Keys = syncOperation.Key != null ? [syncOperation.Key] : [],
                Error = new SyncItemError
                {
                    Code = 400,
                    Message = $"Invalid data object key provided: '{dataObjectKeyCode}'",
                    Details =
                    [
                        new SyncItemErrorDetail
                        {
                            Target = "Key",
                            Message = $"Known keys are: {string.Join(", ", _testDataSource.GetDataObjectKeys(syncContext.DataObjectKey).Select(x => x.UrlPart))}"
                        }
                    ]
                }
            };
            return false;
        }
        
        // The key must carry one segment per key property: "orderNo/42/EU" has three segments, so
        // it fits a key with two properties, and a value containing "/" adds a segment and fails
        // here.
        if (dataObjectKey != null && dataObjectKey.PropertyNames.Length != syncOperation.Key.Split('/').Length - 1)
        {
            response = new SyncedItemResponse
            {
                Status = "Failed",
                Keys = [syncOperation.Key],
                Operation = syncOperation.Operation,
                Error = new SyncItemError
                {
                    Code = 400,
                    Message = $"Not all properties supplied for key {dataObjectKey.UrlPart}: {string.Join(", ", dataObjectKey.PropertyNames)}"
                }
            };

            return false;
        }

        return true;
    }

    /// <summary>
    /// Only the top-level "__velrilinId" name is rejected; nested objects are not searched.
    /// </summary>
    private bool IsNotUsingReservedPropertyNames(SyncOperation syncOperation, JsonDocument syncOperationPayload, [NotNullWhen(false)] out SyncedItemResponse? response)
    {
        response = null;
        
        // Deletes and operations without data skip the check.
        if (syncOperation.Operation.Equals("delete", StringComparison.CurrentCultureIgnoreCase))
            return true;
        
        if (syncOperation.Data == null)
            return true;
        
        // EnumerateObject requires the root to be a JSON object and throws for arrays or scalars.
        foreach (var element in syncOperationPayload.RootElement.EnumerateObject())
        {
            // The comparison is exact and case-sensitive, so "__VelrilinId" is not rejected.
            if (element.Name == "__velrilinId")
            {
                response = new SyncedItemResponse
                {
                    Operation = syncOperation.Operation,
                    Status = "Failed",
                    Keys = syncOperation.Key != null ? [syncOperation.Key] : [],
                    Error = new SyncItemError
                    {
                        Code = 400,
                        Message =
                            "Property name with '__velrilin' was specified. This is a reserved top level property on Galmeza platform."
                    }
                };

                return false;
            }
        }

        return true;
    }
    
    /// <summary>
    /// Unsuccessful lookups fail delete and update with 404 and let insert through; a successful
    /// lookup with records fails insert when any matched and update unless exactly one did. Deletes
    /// are judged by ProcessOperation's own lookup, not the one in CanEarlyExitOnDelete.
    /// </summary>
    private bool IsOperationValidBasedOnLookup(SyncOperation syncOperation, CacheRepositoryResponse<IEnumerable<CacheRecord>> lookupResponse, [NotNullWhen(false)] out SyncedItemResponse? response)
    {
        response = null;
        
        if (!lookupResponse.Successful && syncOperation.Operation.Equals("delete", StringComparison.CurrentCultureIgnoreCase))
        {
            response = new SyncedItemResponse
            {
                Status = "Failed",
                Keys = [syncOperation.Key],
                Operation = syncOperation.Operation,
                Error = new SyncItemError
                {
                    Code = 404,
                    Message = "Unable to resolve record to be deleted"
                }
            };

            return false;
        }
        
        if (!lookupResponse.Successful && syncOperation.Operation.Equals("update", StringComparison.CurrentCultureIgnoreCase))
        {
            response = new SyncedItemResponse
            {
                Status = "Failed",
                Keys = [syncOperation.Key],
                Operation = syncOperation.Operation,
                Error = new SyncItemError
                {
                    Code = 404,
                    Message = "Cannot perform update if no data is supplied"
                }
            };

            return false;
        }
        
        if (lookupResponse is
            {
                Successful: true, Data: not null
            } && syncOperation.Operation.Equals("insert", StringComparison.OrdinalIgnoreCase) && lookupResponse.Data.Any())
        {
            // Details lists each conflicting record Id once, even if several lookup entries share
            // it.
            response = new SyncedItemResponse
            {
                Status = "Failed",
                Keys = [syncOperation.Key],
                Operation = syncOperation.Operation,
                Error = new SyncItemError
                {
                    Code = 409,
                    Message = "Cannot perform insert as it will conflict with existing record(s)",
                    Details = lookupResponse.Data
                        .Select(s => s.Id)
                        .Distinct()
                        .Select(s => new SyncItemErrorDetail
                        {
                            Target = s.ToString()
                        })
                        .ToArray()
                }
            };

            return false;
        }
        
        if (lookupResponse is
            {
                Successful: true, Data: not null
            } && syncOperation.Operation.Equals("update", StringComparison.CurrentCultureIgnoreCase) && lookupResponse.Data.Count() != 1)
        {
            // The count is of lookup entries, not distinct Ids, so two entries for the same record
            // still fail.
            response = new SyncedItemResponse
            {
                Status = "Failed",
                Keys = [syncOperation.Key],
                Operation = syncOperation.Operation,
                Error = new SyncItemError
                {
                    Code = 409,
                    Message = "Cannot perform update as it will conflict with existing record(s)",
                    Details = lookupResponse.Data
                        .Select(s => s.Id)
                        .Distinct()
                        .Select(s => new SyncItemErrorDetail
                        {
                            Target = s.ToString()
                        })
                        .ToArray()
                }
            };

            return false;
        }

        return true;
    }
    
    /// <summary>
    /// Returns true when the delete is finished and response is set, and false both for non-deletes
    /// and for deletes that found a record, in which case Data now holds that record.
    /// </summary>
    private bool CanEarlyExitOnDelete(SyncOperation syncOperation, List<DataObjectKey> dataObjectKeys, CacheSyncContext syncContext, JsonSchema schema, 
        [NotNullWhen(true)] out SyncedItemResponse? response)
    {
        response = null;
        
        if (!syncOperation.Operation.Equals("delete", StringComparison.CurrentCultureIgnoreCase))
            return false;
        
        // Key is non-null here because IsSyncOperationKeyValid rejects deletes without one.
        var dataObjectKeyCode = syncOperation.Key.Split("/").FirstOrDefault();
        // Unlike the key validator, this uses FirstOrDefault and has no "__velrilin" exemption, so
        // such a code finds no definition and returns the 400 below.
        var dataObjectKey = dataObjectKeys.FirstOrDefault(f => f.UrlPart == dataObjectKeyCode);
        
        // Validate Key
        if (dataObjectKey == null)
        {
            response = new SyncedItemResponse
            {
                Status = "Failed",
                Keys = [syncOperation.Key],
                Operation = syncOperation.Operation,
                Error = new SyncItemError
                {
                    Code = 400,
                    Message = $"Invalid data object key provided: '{dataObjectKeyCode}'",
                    Details =
                    [
                        new SyncItemErrorDetail
                        {
                            Target = "Key",
                            Message =
                                $"Known keys are: {string.Join(", ", dataObjectKeys.Select(x => x.UrlPart))}"
                        }
                    ]
                }
            };

            return true;
        }

        var lookupKeys = new List<(string propertyName, object propertyValue)>();
        // The segments after the code are the key values in property order; the key validator has
        // already matched their count to PropertyNames, so index i is in range for both.
        var keyParts = syncOperation.Key.Split("/")[1..];

        for (int i = 0; i < keyParts.Length; i++)
        {
            // Each value is typed from the schema: "orderNo/42" with orderNo of type integer
            // yields ("orderNo", 42L), so the lookup compares values of the stored type.
            var value = ConvertKeyValueToType(schema, dataObjectKey, keyParts, i);

            lookupKeys.Add((dataObjectKey.PropertyNames[i], value));
        }

        var keys =
            new Dictionary<string, IEnumerable<(string propertyName, object propertyValue)>>()
            {
                { dataObjectKey.UrlPart, lookupKeys }
            };

        // Runs the lookup synchronously, blocking until the repository completes; the as cast
        // yields null for any other response type, which counts as not found.
        var lookupResponse = _cacheRepository.ExecuteOperation(new LookupByKeysOperation()
        {
            PartitionKey = syncContext.PartitionKey,
            DataObjectId = syncContext.DataObjectId,
            WorkspaceId = syncContext.WorkspaceId,
            Keys = keys
        }).GetAwaiter().GetResult() as CacheRepositoryResponse<IEnumerable<CacheRecord>>;

        // Decided to return a 200 to make it an idempotent operation, else return a 404
        if (lookupResponse is not { Successful: true, Data: not null } ||
            !lookupResponse.Data.Any())
        {
            response = new SyncedItemResponse
            {
                Keys = syncOperation.Key != null ? [syncOperation.Key] : [],
                Status = "Success",
                Operation = syncOperation.Operation,
                CacheChangeOccurred = false
            };

            return true;
        }

        // The stored JSON becomes the payload, so ProcessOperation re-resolves keys and looks the
        // record up again from it.
        syncOperation.Data = JsonDocument.Parse(lookupResponse.Data.First().Data);
        return false;
    }
    
    
    /// <summary>
    /// Lazily yields one detail per error message, paired with the JSON pointer of the failing
    /// instance, such as "/email"; results without errors contribute nothing.
    /// </summary>
    private static IEnumerable<SyncItemErrorDetail> ToSyncOperationErrorDetails(IEnumerable<EvaluationResults> results)
    {
        foreach (var result in results)
        {
            if (result.Errors is { } && result.Errors.Any())
            {
                foreach (var error in result.Errors)
                {
                    yield return new SyncItemErrorDetail
                    {
                        Target = result.InstanceLocation.ToString(),
                        Message = error.Value
                    };
                }
            }
        }
    }

    /// <summary>
    /// Converts one key segment to the type its property has in the schema. It returns null when
    /// the schema has no properties keyword or the text does not parse, and the indexer throws if
    /// the property is not listed under properties.
    /// </summary>
    private object ConvertKeyValueToType(JsonSchema schema, DataObjectKey targetKey, string[] keyValues, int index)
    {
        var propertiesKeyword = schema.Keywords?.OfType<PropertiesKeyword>().FirstOrDefault();
        if (propertiesKeyword == null)
        {
            Console.WriteLine("No properties found in the schema.");
            return null;
        }

        var propertyName = targetKey.PropertyNames[index];
        var propertyDefinition = propertiesKeyword.Properties[propertyName];

        var typeKeyword = propertyDefinition.Keywords?.OfType<TypeKeyword>().FirstOrDefault();
        if (typeKeyword != null)
        {
            switch (typeKeyword.Type)
            {
                case SchemaValueType.Boolean:
                    return bool.TryParse(keyValues[index], out bool boolValue) ? boolValue : (object?)null;
                case SchemaValueType.Integer:
                    // long.TryParse uses the current culture, while numbers below use the
                    // invariant culture, so "1.5" becomes 1.5 wherever this runs.
                    return long.TryParse(keyValues[index], out long intValue) ? intValue : (object?)null;
                case SchemaValueType.Number:
                    return double.TryParse(keyValues[index], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double numValue) ? numValue : (object?)null;
                // Null-typed properties, and any type not matched by a case, keep the raw segment
                // text.
                case SchemaValueType.Null:
                    return keyValues[index];
                default:
                    return keyValues[index].ToString();
            }
        }
        // A property without a type keyword is also looked up by its raw text.
        return keyValues[index].ToString();
    }
}
