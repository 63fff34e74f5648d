/*
 * Serializable change record with an operation name, an optional key and optional data. A null key
 * or null data is omitted by both JSON serializers.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace PELNERIX.Hosting.CacheWriter
{
    public class SyncOperation
    {
        [global::System.Text.Json.Serialization.JsonPropertyName("operation")]
        [JsonProperty("operation", NullValueHandling = NullValueHandling.Ignore)]
        public string Operation { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("key")]
        [JsonProperty("key", NullValueHandling = NullValueHandling.Ignore)]
        [global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string Key { get; set; }

        [global::System.Text.Json.Serialization.JsonPropertyName("data")]
        [JsonProperty("data", NullValueHandling = NullValueHandling.Ignore)]
        [global::System.Text.Json.Serialization.JsonIgnore(Condition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public object Data { get; set; }

        public SyncOperation(string operation, object data) : this(operation, null, data)
        {

        }

        public SyncOperation(string operation, string key) : this(operation, key, null)
        {

        }

        public SyncOperation(string operation, string key, object data)
        {
            // A null operation throws ArgumentNullException, while empty or whitespace text throws
            // ArgumentException from the check below.
            Operation = operation ?? throw new ArgumentNullException(nameof(operation));
            if (string.IsNullOrWhiteSpace(operation))
            {
                throw new ArgumentException("Value cannot be null or whitespace.", nameof(operation));
            }
            Key = key;
            Data = data;
        }

        public static SyncOperation CreateSyncOperation(string operation, string keyName, string[] keyValues, object data)
        {
            // Builds the key as the name, a slash, then each escaped value joined by slashes. For
            // example, "Order" with ["7", "2"] gives "Order/7/2" when no escaping applies, and an
            // empty array gives "Order/". This is the same format ResolveKeyForObject builds.
            return new SyncOperation(operation, keyName + "/" + String.Join("/", keyValues.Select(s => s.SafeEscapeDataString())), data);
        }
    }
}
