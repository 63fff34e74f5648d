/*
 * Configures an action-handler service from a TConfig value.
 */
namespace Galmeza.Connector.SDK.Abstraction.Hosting;
public interface IActionHandlerServiceDefinition<TConfig> : IConnectorServiceDefinition
{
    void ConfigureService(IActionHandlerService service, TConfig config);
}
