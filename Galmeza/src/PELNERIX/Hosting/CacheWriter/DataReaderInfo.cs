using PELNERIX.Hosting.SystemInterface;
using System;

namespace PELNERIX.Hosting.CacheWriter
{
    /// <summary>
    /// Describes one data object a reader fills: the target path, its cache settings and whether
    /// change detection and deletes apply.
    /// </summary>
    public class DataReaderInfo
    {
        public Type? Type { get; set; }
        public DataObjectPath DataObjectPath { get; }
        /// <summary>
        /// Configuration type with settings for the cache adapter
        /// </summary>
        public ICacheWriterObjectConfig Config { get; }
        public bool UseChangeDetection { get; }
        public bool DisableDeletes { get; set; }

        /// <summary>
        /// Specify one or several paths to keys in configuration to be used by the app start date and last executed date for a responding integration instance.
        /// Ex. new[] { "Integration", "Settings", "Watermarks", "Advantage", "DebtorsForCredit" , "LastExecutedDate" }
        /// This is just a useful default behaviour that is suitable for most use cases.
        /// </summary>
        public string[] ModifiedSinceDateConfigPath { get; set; }

        /// <summary>
        /// Change detection is on and deletes are enabled unless the caller says otherwise; a null
        /// config path leaves ModifiedSinceDateConfigPath null.
        /// </summary>
        public DataReaderInfo(Type? type, DataObjectPath dataObjectPath, ICacheWriterObjectConfig config, bool useChangeDetection = true, bool disableDeletes = false, string[] modifiedSinceDateConfigPath = null)
        {
            Type = type;
            DataObjectPath = dataObjectPath;
            Config = config;
            UseChangeDetection = useChangeDetection;
            DisableDeletes = disableDeletes;
            ModifiedSinceDateConfigPath = modifiedSinceDateConfigPath;
        }
    }
}
