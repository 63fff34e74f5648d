/*
 * Builds a change-detector provider from a factory and connector definition, and configures the
 * cache-writer service from TConfig.
 */
using PELNERIX.Hosting.CacheWriter;
using Galmeza.Connector.SDK.Abstraction.Change;
using Galmeza.Connector.SDK.Hosting.Configuration;

namespace Galmeza.Connector.SDK.Abstraction.Hosting;
public interface ICacheWriterServiceDefinition<TConfig> : IConnectorServiceDefinition
{
    IDataObjectChangeDetectorProvider ConfigureChangeDetectorProvider(
        IChangeDetectorFactory factory,
        ConnectorDefinition connectorDefinition);

    void ConfigureService(ICacheWriterService service, TConfig config);
}
