/*
 * Builds token-storage workflows on IConnectivityClient: polling for a stored token while it is
 * locked, taking the lock, and writing a token back. These helpers turn the client's status flags
 * into a retry loop, a boolean or an exception.
 */
using System.Net;
using System.Text.Json;
using Galmeza.Connector.SDK.Client.ConnectivityApi.Models;

namespace Galmeza.Connector.SDK.Client.ConnectivityApi;

internal static class TokenStorageExtensions 
{
    public static async Task<JsonDocument?> GetDistributedToken(this IConnectivityClient client, Guid connectionId, CancellationToken cancellationToken)
    {
        // Fixed policy of 5 attempts 2000 ms apart, so about 10 seconds of polling before null.
        return await client.GetToken(connectionId, 5, 2000, cancellationToken);
    }

    /// <summary>
    /// Returns true when the lock was obtained, meaning the service answered with a success code.
    /// </summary>
    public static async Task<bool> AcquireDistributedTokenLock(this IConnectivityClient client, Guid connectionId, string lockKey, CancellationToken cancellationToken)
    {
        var result = await client.AcquireLock(connectionId, new AcquireLockRequest { LockKey = lockKey }, cancellationToken);

        if (result.Data == null)
        {
            throw new Exception($"Token Storage API returned a failed response {result.StatusCode}");
        }

        // A 423 or any other failure, such as a 500, means the lock was not obtained.
        return result.Data.IsLocked is false && result.Successful;
    }

    public static async Task PersistToken(this IConnectivityClient client, JsonDocument token, Guid connectionId, string lockKey, bool usePatch = false, CancellationToken cancellationToken = default)
    {
        var persistResponse = usePatch
            ? await client.PatchToken(connectionId, new TokenRequest { LockKey = lockKey, TokenResponse = token }, cancellationToken)
            : await client.StoreToken(connectionId, new TokenRequest { LockKey = lockKey, TokenResponse = token }, cancellationToken);

        if (persistResponse.Data == null)
        {
            throw new Exception($"Token Storage API returned a failed response {persistResponse.StatusCode}");
        }

        // Only a non-423 failure throws; a 423 Locked reply returns quietly, just like success.
        if (persistResponse.Data.IsLocked == false && persistResponse.Successful == false)
        {
            throw new Exception($"Token persistence failed ({persistResponse.StatusCode}.");
        }
    }

    public static async Task<JsonDocument?> GetToken(this IConnectivityClient client, Guid connectionId, int retryCount = 5, int retryDelayInMilliseconds = 2000, CancellationToken cancellationToken = default)
    {
        var iterations = 0;

        var isLocked = true;

        // A retryCount of 0 skips the loop and returns null without calling the API.
        while (isLocked && (iterations < retryCount))
        {
            var res = await client.GetTokenStorage(connectionId, cancellationToken);

            if (res is { Successful: true, Data: not null })
            {
                // A 2xx reply never has IsLocked set, so this becomes false. A 423 or other
                // failure skips this block and keeps isLocked true, forcing another attempt.
                isLocked = res.Data.IsLocked;

                if (isLocked is false)
                {
                    // A 200 returns the token and a 204 returns null at once. Any other 2xx ends
                    // the loop after the delay.
                    if (res.StatusCode is (int)HttpStatusCode.OK or (int)HttpStatusCode.NoContent)
                    {
                        return res.Data.Token;
                    }
                }
            }
            
            iterations++;
            // Also runs after the final attempt; cancellation makes it throw
            // OperationCanceledException.
            await Task.Delay(retryDelayInMilliseconds, cancellationToken);
        }

        return null;
    }
}
