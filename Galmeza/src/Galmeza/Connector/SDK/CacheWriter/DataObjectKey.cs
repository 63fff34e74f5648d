/*
 * Turns a data object into its key: a URL part plus the string values of named properties, read
 * from the object through JSON. BuildKeyResolver captures the key's settings in a closure that
 * callers apply to each object. Newtonsoft tokens are read as a JObject, and everything else is
 * serialized with System.Text.Json first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Newtonsoft.Json.Linq;

namespace Galmeza.Connector.SDK.CacheWriter {
    public class DataObjectKey {

        public DataObjectKey(string urlPart, string[] propertyNames, bool isPrimary = true) {

            UrlPart = urlPart;
            PropertyNames = propertyNames;
            IsPrimary = isPrimary;
        }

        public string UrlPart {
            get;
        }

        public string[] PropertyNames {
            get;
        }

        public bool IsPrimary {
            get;
        }

        public Func<object, (string urlPart, string[] keyParts)> BuildKeyResolver() {

            return (obj) => {

                if (obj == null) {
                    throw new ArgumentNullException(nameof(obj));
                }

                //Specific handling for dynamic - must be object type
                if (obj is JToken)
                {
                    JObject jobj = JObject.FromObject(obj);
                    IEnumerable<string> newValues = PropertyNames.Select((key) => jobj[key].ToString());
                    return (UrlPart, newValues.ToArray());
                }

                JsonNode? json = System.Text.Json.JsonSerializer.SerializeToNode(obj);

                if (json == null) {
                    throw new Exception("Failed to serialize object to JSON");
                }

                IEnumerable<string> values = PropertyNames.Select((key) => {

                    if (json[key] == null) {
                        throw new Exception($"Key {key} not found in object {obj}");
                    }

                    return json[key].ToString();
                });

                // ToArray forces the lazy Select, so a missing key throws here, inside the
                // resolver call.
                return (UrlPart, values.ToArray());
            };
        }
    }
}
