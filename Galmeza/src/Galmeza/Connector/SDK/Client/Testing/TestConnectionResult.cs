/*
 * Mutable result of a connection test: a success flag, a status code and a message.
 */
namespace Galmeza.Connector.SDK.Client.Testing;

public class TestConnectionResult
{
    public bool Success { get; set; }

    public int StatusCode { get; set; }

    public string Message { get; set; } = string.Empty;
}
