/*
 * Helpers for the cache writer. They tally per-record sync results from App Network into a
 * summary, build escaped slash-separated record keys, and locate the change detection database
 * file for a data object. ProcessSyncItem handles one returned item per call and only increments
 * counters and writes log entries, so callers build up totals by reusing one summary across items.
 * GetDatabasePath reads the environment variables again on every call.
 */
using PELNERIX.Hosting.Client.AppNetwork;
using PELNERIX.Hosting.Client.AppNetwork.Models;
using PELNERIX.Hosting.SystemInterface;
using Humanizer;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Formatting = Newtonsoft.Json.Formatting;

namespace PELNERIX.Hosting.CacheWriter
{
    public static class Extensions
    {
        public static void ProcessSyncItem(this CacheSyncSummary summary, SyncedItemResponse syncItem, ILogger logger)
        {
            // Status is compared without regard to case. Any status other than Failed goes to the
            // success or no-change counters below.
            if (syncItem.Status.Equals("Failed", StringComparison.OrdinalIgnoreCase))
            {
                if (syncItem.Operation.Equals("Insert", StringComparison.OrdinalIgnoreCase))
                {
                    summary.FailedInsertedRecords++;
                }
                if (syncItem.Operation.Equals("Update", StringComparison.OrdinalIgnoreCase))
                {
                    summary.FailedUpdatedRecords++;
                }
                if (syncItem.Operation.Equals("Delete", StringComparison.OrdinalIgnoreCase))
                {
                     // A failed delete whose error code is 404 is counted as a no-change delete
                     // and returns early. It is therefore neither counted as failed nor logged.
                     if (syncItem.Error?.Code == 404)
                    {
                        summary.NoChangeDeletedRecords++;
                        return;
                    }
                    
                    summary.FailedDeletedRecords++;
                }

                // A failed item with an operation name other than Insert, Update or Delete
                // increments no counter but is still logged.
                if (syncItem.Error != null)
                {
                    if (syncItem.Error.Details.Any())
                    {
                        // Writes one log entry per error detail. A null detail message falls back
                        // to the top-level error message.
                        foreach (var detail in syncItem.Error.Details)
                        {
                            logger.LogError("Error while operating on record '{0}' for '{1}' with reason: {2}",
                                string.Join(", ", syncItem.Keys ?? Array.Empty<string>()),
                                detail.Target,
                                detail.Message ?? syncItem.Error.Message
                            );
                        }
                    }
                    else
                    {
                        logger.LogError("App Network failed to operate on record '{0}' with error: '{1}'",
                            string.Join(", ", syncItem.Keys ?? Array.Empty<string>()),
                            syncItem.Error.Message
                        );
                    }
                }
                else
                {
                    logger.LogError("App Network failed to operate on record: '{0}'",
                        string.Join(", ", syncItem.Keys ?? Array.Empty<string>()));
                }
            }
            else
            {
                if (syncItem.Operation.Equals("Insert", StringComparison.OrdinalIgnoreCase))
                {
                    // CacheChangeOccurred separates records that changed the cache from records
                    // App Network accepted without a change.
                    if (syncItem.CacheChangeOccurred)
                    {
                        summary.SuccessfulInsertedRecords++;
                    }
                    else
                    {
                        summary.NoChangeInsertedRecords++;
                    }
                }

                if (syncItem.Operation.Equals("Update", StringComparison.OrdinalIgnoreCase))
                {
                    if (syncItem.CacheChangeOccurred)
                    {
                        summary.SuccessfulUpdatedRecords++;
                    }
                    else
                    {
                        summary.NoChangeUpdatedRecords++;
                    }
                }

                if (syncItem.Operation.Equals("Delete", StringComparison.OrdinalIgnoreCase))
                {
                    if (syncItem.CacheChangeOccurred)
                    {
                        summary.SuccessfulDeletedRecords++;
                    }
                    else
                    {
                        summary.NoChangeDeletedRecords++;
                    }
                }
            }
        }

        /// <summary>
        /// The resolver returns a key name and its values. Each value is escaped, and the name and
        /// values are joined with slashes. For example, ("Order", ["7", "2"]) becomes "Order/7/2"
        /// when the values need no escaping.
        /// </summary>
        public static string ResolveKeyForObject(this object obj, Func<object, (string, string[])> keyResolver)
        {
            var tuple = keyResolver(obj);
            var keyValue = string.Join("/", tuple.Item2.Select(s => s.SafeEscapeDataString()));

            return tuple.Item1 + "/" + keyValue;
        }

        public static string GetDatabasePath(this DataObjectPath path, IHostContext hostContext)
        {
            // CHANGE_DETECTION_DB_LOCATION takes precedence. The older variable is read only when
            // the first is unset, not when it is empty.
            var baseDir = Environment.GetEnvironmentVariable("CHANGE_DETECTION_DB_LOCATION") ?? Environment.GetEnvironmentVariable("DIFFYCACHE_DBLOCATION");
            if (string.IsNullOrWhiteSpace(baseDir))
            {
                throw new Exception("No Sqlite database path is provided via environment variable 'CHANGE_DETECTION_DB_LOCATION'");
            }

            // A relative location is resolved against the application's base directory, not the
            // current working directory.
            if (!Path.IsPathRooted(baseDir))
            {
                baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, baseDir);
            }
            
            // The path is split by partner system, subscriber id and a fixed version folder. The
            // file name combines interface code, interface version and data object code, so each
            // subscriber and data object gets its own database.
            return Path.Combine(baseDir, $"Velrilin/{path.PartnerSystemCode}/{hostContext.GetSubscriber().Id}/diffyV3.1/{path.SystemInterfaceCode}_v{path.SystemInterfaceVersion}_{path.DataObjectCode}");
        }
    }
}
