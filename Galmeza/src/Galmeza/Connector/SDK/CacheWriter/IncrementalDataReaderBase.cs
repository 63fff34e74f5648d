/*
 * Base for readers that yield typed objects, each tagged with an update operation, and expose them
 * as an untyped stream with a checkpoint. Subclasses implement GetTypedDataAsync, and
 * DataReaderObject is the wrapper they yield.
 */
using System;
using System.Collections.Generic;
using PELNERIX.Hosting.CacheWriter;
using Json.More;
using System.Text.Json;
using System.Threading;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace Galmeza.Connector.SDK.CacheWriter {
    /// <summary>
    /// Data Reader for an incremental update that uses code to fill up a collection.
    /// </summary>
    public abstract class IncrementalDataReaderBase<T> : IAsyncDataReader<IDataReaderObject<T>>, IIncrementalDataReader {
        public abstract IAsyncEnumerable<IDataReaderObject<T>> GetTypedDataAsync(DataObjectCacheWriteArguments dataObjectRunArguments, CancellationToken cancellationToken);

        /// <summary>
        /// Captured when the reader is constructed, in round-trip UTC format. The default
        /// checkpoint therefore marks when reading began, not when it finished.
        /// </summary>
        private readonly string _readerStartTime = DateTime.UtcNow.ToString("o");

        public async IAsyncEnumerable<object> GetDataAsync(DataObjectCacheWriteArguments dataObjectRunArguments, [EnumeratorCancellation] CancellationToken cancellationToken) {

            await foreach (IDataReaderObject<T> obj in GetTypedDataAsync(dataObjectRunArguments, cancellationToken)) {
                yield return obj;
            }
        }

        public virtual string GetCheckpoint() {
            return _readerStartTime;
        }
    }

    public class DataReaderObject<T> : IDataReaderObject<T> {
        public DataReaderObject(T data, Client.AppNetwork.UpdateOperation operation) {

            Data = data;
            Operation = operation;

        }

        public Client.AppNetwork.UpdateOperation Operation {
            get;
        }

        /// <summary>
        /// Returns Data typed as object, boxing it when T is a value type.
        /// </summary>
        public object DataObject { get {
                return Data;
            } }

        public T Data { get; }
    }
}
