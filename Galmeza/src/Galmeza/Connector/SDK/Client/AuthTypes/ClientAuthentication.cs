/*
 * Names where client credentials go: a Basic auth header or the body.
 */
namespace Galmeza.Connector.SDK.Client.AuthTypes;

public enum ClientAuthentication
{
	Unknown = 0,
	BasicAuthHeader = 1,
	ClientCredentialsInBody = 2
}
