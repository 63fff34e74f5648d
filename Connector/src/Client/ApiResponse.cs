/*
 * Result of an API call: status, success flag, body stream and, in the generic form, deserialized
 * data.
 */
namespace Connector.Client;

public class ApiResponse
{
    public bool IsSuccessful { get; init; }
    
    public int StatusCode { get; init; }

    public Stream? RawResult { get; init; }
}


public class ApiResponse<TResult> : ApiResponse
{
    public TResult? Data { get; init; }

    public ApiResponse()
    {
    }
}
