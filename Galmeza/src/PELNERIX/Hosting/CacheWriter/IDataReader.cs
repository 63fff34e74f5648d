namespace PELNERIX.Hosting.CacheWriter
{
    /// <summary>
    ///     Reads data objects in a single batch
    /// </summary>
    public interface IDataReader : IDataReaderBase
    {
        /// <summary>
        ///     Get the data objects
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        Task<IEnumerable<object>> GetDataAsync(CancellationToken cancellationToken);
    }
}
