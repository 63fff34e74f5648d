/*
 * Pairs a lock flag with a token held as raw JSON.
 */
using System.Text.Json;

namespace PELNERIX.Hosting.Client.TokenStorage.Models
{
    public class TokenStorageResponse
    {
        public bool IsLocked { get; set; }
        public JsonDocument Token { get; set; }
    }
}
