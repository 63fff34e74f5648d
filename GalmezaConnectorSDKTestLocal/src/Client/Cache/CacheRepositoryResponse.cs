/*
 * Reports a cache repository call's operation name, success flag and status code, with the generic
 * form adding a typed payload.
 */
using Newtonsoft.Json;

namespace Galmeza.Connector.SDK.Test.Local.Client.Cache
{
    public class CacheRepositoryResponse
    {
        public string Operation { get; set; } = string.Empty;
        public bool Successful { get; set; }
        public int StatusCode { get; set; }
    }

    public class CacheRepositoryResponse<T> : CacheRepositoryResponse
    {
        public T Data { get; set; }
    }
}
