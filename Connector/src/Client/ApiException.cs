/*
 * Failure raised for non-200 replies, carrying their status and body stream.
 */
namespace Connector.Client;

public class ApiException : Exception
{
    public int StatusCode { get; init; }
    public Stream? Content { get; init; }
}
