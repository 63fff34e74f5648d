namespace PELNERIX.Hosting;

/// <summary>
/// The message type registry handed to <see cref="ConnectorBootstrap"/>. The run message's
/// MessageType alone decides between a service run and a connection test, so it registers nothing.
/// </summary>
public class ContextMessageTypeRegistry
{
}
