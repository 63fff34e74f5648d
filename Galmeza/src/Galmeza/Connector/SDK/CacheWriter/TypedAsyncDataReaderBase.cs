/*
 * Adapts a subclass's typed async stream to the untyped stream the hosting reader interface
 * expects, yielding each item as object in the same order.
 */
using System;
using System.Collections.Generic;
using PELNERIX.Hosting.CacheWriter;
using System.Threading;

namespace Galmeza.Connector.SDK.CacheWriter {
    /// <summary>
    /// Actually Async
    /// </summary>
    public abstract class TypedAsyncDataReaderBase<T> : IAsyncDataReader<T> {    
        
        public abstract IAsyncEnumerable<T> GetTypedDataAsync(DataObjectCacheWriteArguments dataObjectRunArguments, CancellationToken cancellationToken);

        /// <summary>
        /// EnumeratorCancellation lets a token given through WithCancellation reach
        /// GetTypedDataAsync together with the argument token.
        /// </summary>
        public async IAsyncEnumerable<object> GetDataAsync(DataObjectCacheWriteArguments dataObjectRunArguments, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken) {
            await foreach (T result in GetTypedDataAsync(dataObjectRunArguments, cancellationToken)) {
                yield return result;
            }
        }
    }
}
