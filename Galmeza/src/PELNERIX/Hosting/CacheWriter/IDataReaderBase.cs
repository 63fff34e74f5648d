namespace PELNERIX.Hosting.CacheWriter
{
    /// <summary>
    /// Marks a data reader of any kind (IDataReader, IAsyncDataReader); the cache writer finds the
    /// reader's real interface by casting.
    /// </summary>
    public interface IDataReaderBase
    {
    }
}
