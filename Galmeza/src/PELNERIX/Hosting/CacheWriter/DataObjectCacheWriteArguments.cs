/*
 * Optional inputs for a cache write: JSON parameter overrides and a modified-since cutoff.
 */
using System;
using System.Text.Json;

namespace PELNERIX.Hosting.CacheWriter
{
    public class DataObjectCacheWriteArguments
    {
        public JsonDocument RequestParameterOverrides { get; set; }

        public DateTimeOffset? ModifiedSinceDate { get; set; }
    }
}
