/*
 * Builds test resolver options from a default data object key and keeps that key on the factory.
 */
using PELNERIX.Hosting.CacheWriter;
using Galmeza.Connector.SDK.Abstraction.Change;
using Galmeza.Connector.SDK.CacheWriter;

namespace Galmeza.Connector.SDK.Test.Local.Client.Metadata
{

    internal class ChangeDetectorFactoryForTest : IChangeDetectorFactory
    {
        public DataObjectKey? DefaultKeyResolver { get; set; }

        public IChangeDetectorResolverOptions CreateDefaultResolverOptions(DataObjectKey defaultKeyResolver)
        {
            // The key is stored before returning, so DefaultKeyResolver reads back the key from
            // the most recent call and stays null until the first call.
            DefaultKeyResolver = defaultKeyResolver;
            return new ChangeDetectorResolverOptionsForTest(defaultKeyResolver);
        }

        public IDataObjectChangeDetectorProvider CreateProvider(IChangeDetectorResolverOptions options)
        {

            return null;
        }
    }
    
}
