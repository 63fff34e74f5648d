/*
 * Maps a data reader to a readable label naming its kind.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Polly;
using System;
using System.Collections.Concurrent;

namespace PELNERIX.Hosting.CacheWriter
{
    public static class DataReaderExtensions
    {
        public static string GetFriendlyTypeName(this IDataReaderBase dataReader)
        {
            // The legacy interface is tested first, so a reader implementing both interfaces is
            // reported as Legacy. Any other implementation throws NotImplementedException.
            return dataReader switch
            {
                IDataReader dr => "Legacy",
                IAsyncDataReader dr => "Asynchronous",
                _ => throw new NotImplementedException("Data Reader Type not supported.")
            };
        }
    }
}
