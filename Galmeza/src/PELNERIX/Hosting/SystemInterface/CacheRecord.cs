namespace PELNERIX.Hosting.SystemInterface;

/// <summary>
/// One record of a data object's cache, with its data as <typeparamref name="T"/>.
/// </summary>
public class CacheRecord<T>
{
    public Guid Id { get; set; }
    public DateTime ModifiedUtc { get; set; }
    public T Data { get; set; }
}
