/*
 * Separates production and test connection environments, with zero meaning unknown.
 */
namespace Galmeza.Connector.SDK.Client.AuthTypes.Enums;
public enum ConnectionEnvironment
{
    Unknown = 0,
    Production = 1,
    Test = 2,
}
