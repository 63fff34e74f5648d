/*
 * Hashes an object by serializing it to UTF-8 JSON with System.Text.Json and returning the MD5
 * digest as hyphen-separated uppercase hex pairs.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace Galmeza.Connector.SDK.CacheWriter {
    public static class ObjectToJsonHashCalculator {
        public static string CalculateHash(object obj) {

            using MD5 md5 = MD5.Create();

            byte[] jsonSerialized = JsonSerializer.SerializeToUtf8Bytes(obj);

            return BitConverter.ToString(md5.ComputeHash(jsonSerialized));
        }
    }
}
