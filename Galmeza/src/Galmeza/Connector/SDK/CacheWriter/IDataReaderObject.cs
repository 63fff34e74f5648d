/*
 * Wraps one object read by a data reader with its update operation; the generic form adds typed
 * Data.
 */
using PELNERIX.Hosting.CacheWriter;
using Galmeza.Connector.SDK.Client.AppNetwork;

namespace Galmeza.Connector.SDK.CacheWriter;
public interface IDataReaderObject
{
    UpdateOperation Operation { get; }

    object DataObject { get; }
}

public interface IDataReaderObject<T> : IDataReaderObject
{
    T Data { get; }
}
