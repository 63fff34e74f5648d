/*
 * Pairs a record key with its hash; both are settable strings.
 */
namespace PELNERIX.Hosting.CacheWriter
{
    public class SessionChange
    {
        public string Key { get; set; }
        public string Hash { get; set; }
    }
}
