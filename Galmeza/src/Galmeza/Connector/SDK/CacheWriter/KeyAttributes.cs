/*
 * Class attributes that declare keys of a data object as a URL part plus the property names that
 * form the key. A class can carry one primary key and several alternate keys.
 */
using System;

namespace Galmeza.Connector.SDK.CacheWriter {
    [AttributeUsage(AttributeTargets.Class)]
    public class PrimaryKeyAttribute : KeyAttribute {
        
        public PrimaryKeyAttribute(string urlPart, params string[] propertyNames) : base(urlPart, propertyNames){
                                 
        }            
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class AlternateKeyAttribute : KeyAttribute {

        public AlternateKeyAttribute(string urlPart, params string[] propertyNames) : base(urlPart, propertyNames){
                                     
        }
    }

    public abstract class KeyAttribute : Attribute{

        public string UrlPart { get; set; }

        public string[] PropertyNames { get; set; }

        /// <summary>
        /// propertyNames is params, so the names follow the URL part directly, as in
        /// [PrimaryKey("orders", "Id")].
        /// </summary>
        public KeyAttribute(string urlPart, params string[] propertyNames) {
            UrlPart = urlPart;
            PropertyNames = propertyNames;
        }
    }
}
