namespace PELNERIX.Hosting.Client;

/// <summary>
/// The outcome of a call to a platform service: status code, success flag and the raw body.
/// </summary>
public class WrappedHttpResponse
{
    public int StatusCode { get; set; }
    public bool Successful { get; set; }
    public Stream? RawContent { get; set; }
}

/// <summary>
/// A wrapped response whose body was deserialized into <typeparamref name="T"/>; Data is null when
/// the call failed.
/// </summary>
public class WrappedHttpResponse<T> : WrappedHttpResponse
{
    public T? Data { get; set; }
}
