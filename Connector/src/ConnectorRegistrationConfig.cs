using Json.Schema.Generation;

namespace Connector;

/// <summary>
/// The connector registration (system) configuration. The connector needs no registration
/// settings: everything it uses comes from the connection (<see cref="Connections.ApiKeyAuth"/>).
/// </summary>
[Title("Connector Registration Configuration")]
public class ConnectorRegistrationConfig
{
}
