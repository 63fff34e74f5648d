namespace PELNERIX.Hosting.CacheWriter
{
    /// <summary>
    ///     Reads data objects asynchronously as a stream
    /// </summary>
    public interface IAsyncDataReader : IDataReaderBase
    {
        /// <summary>
        ///     Get the data objects for a cache write run
        /// </summary>
        /// <param name="dataObjectRunArguments"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        IAsyncEnumerable<object> GetDataAsync(DataObjectCacheWriteArguments dataObjectRunArguments, CancellationToken cancellationToken);
    }

    /// <summary>
    ///     Reads typed data objects asynchronously as a stream
    /// </summary>
    /// <typeparam name="T">The type of the data object</typeparam>
    public interface IAsyncDataReader<T> : IAsyncDataReader, IDataReaderBase
    {
        /// <summary>
        ///     Get the typed data objects for a cache write run
        /// </summary>
        /// <param name="dataObjectRunArguments"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        IAsyncEnumerable<T> GetTypedDataAsync(DataObjectCacheWriteArguments dataObjectRunArguments, CancellationToken cancellationToken);
    }
}
