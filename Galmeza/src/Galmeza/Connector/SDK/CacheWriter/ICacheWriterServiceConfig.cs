namespace Galmeza.Connector.SDK.CacheWriter;

/// <summary>
/// Marks the configuration type of a cache writer service; its properties are the per-object
/// configurations (<see cref="PELNERIX.Hosting.CacheWriter.ICacheWriterObjectConfig"/>).
/// </summary>
public interface ICacheWriterServiceConfig
{
}
