/*
 * Names hosted service kinds, with None first and so equal to zero.
 */
namespace Galmeza.Connector.SDK.Hosting;
public enum ServiceType
{
    None,
    ActionProcessor,
    CacheWriter
}
