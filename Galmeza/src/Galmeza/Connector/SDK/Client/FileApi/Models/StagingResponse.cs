/*
 * Carries the token and byte size returned when a file is staged.
 */
namespace Galmeza.Connector.SDK.Client.FileApi.Models;

public class StagingResponse
{
    public required string Token { get; init; }

    public required long Size { get; init; }
}
