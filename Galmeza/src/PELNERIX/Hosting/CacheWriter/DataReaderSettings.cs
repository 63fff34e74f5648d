/*
 * Reader flags in which the newer change detection switch falls back to the obsolete one.
 */
using System;

namespace PELNERIX.Hosting.CacheWriter
{
    public class DataReaderSettings
    {
        private bool _useChangeDetection = false;

        [Obsolete("Use `UseChangeDetection` instead")]
        public bool UseDiffyCache
        {
            get;
            set;
        }
        
        
        public bool DisableDeletes
        {
            get;
            set;
        }

        public bool UseChangeDetection
        {
            // Returns true when either flag is set, so setting UseChangeDetection to false does
            // not override a true UseDiffyCache.
            get
            {
                if (_useChangeDetection)
                {
                    return true;
                }
                return UseDiffyCache;
            }
            set
            {
                _useChangeDetection = value;
            }
        }
    }
}
