/*
 * Provides resolver options whose only stored state is the default data object key given at
 * construction, as created by ChangeDetectorFactoryForTest.CreateDefaultResolverOptions.
 */
using Galmeza.Connector.SDK.Abstraction.Change;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Hosting.Configuration;

namespace Galmeza.Connector.SDK.Test.Local.Client.Metadata
{
    internal class ChangeDetectorResolverOptionsForTest : IChangeDetectorResolverOptions
    {
        public DataObjectKey DefaultKeyResolver { get; }


        public Dictionary<string, Func<object, (string resourceId, string[] path)>> ResolversForDataPath => throw new NotImplementedException();

        /// <summary>
        /// Keeps the given key as is, so DefaultKeyResolver returns exactly what the factory passed
        /// in.
        /// </summary>
        public ChangeDetectorResolverOptionsForTest(DataObjectKey dataObjectKey)
        {
            DefaultKeyResolver = dataObjectKey;
        }
        public void ForDataObjectAt(ConnectorDefinition connectorDefinition, string moduleId, string dataObjectUrlPart, DataObjectKey dataObjectKey)
        {
            return;
        }


    }
}
