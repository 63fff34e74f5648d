/*
 * Class attribute naming a data object's URL part, limited to 20 characters.
 */
using System;
using Galmeza.Connector.SDK.Hosting;

namespace Galmeza.Connector.SDK.CacheWriter {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class UrlPartAttribute: Attribute {
        public string UrlPart { get; }
        public UrlPartAttribute(string urlPart) {

            // Exactly 20 characters passes. The throw surfaces when the attribute is instantiated
            // through reflection.
            if (urlPart.Length > 20) { 

                throw new ServiceRunnerException($"The URL part '{urlPart}' is too long. It can only be 20 characters.");
            }

            UrlPart = urlPart;            
        }
         
    }
}
