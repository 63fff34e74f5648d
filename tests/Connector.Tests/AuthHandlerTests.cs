/*
 * Checks that an OAuth2 code-flow handler backed by a token store whose every reply is an empty
 * JSON object keeps failing each request with an error naming access_token, instead of blocking
 * later calls.
 */
using System.Net;
using System.Text;
using Galmeza.Connector.SDK.Client.AuthTypes;
using Galmeza.Connector.SDK.Client.AuthTypes.DelegatingHandlers;
using Galmeza.Connector.SDK.Client.ConnectivityApi;
using Galmeza.Connector.SDK.Client.ConnectivityApi.Models;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PELNERIX.Hosting;

namespace Connector.Tests;

public class AuthHandlerTests
{
    /// <summary>
    /// Returns a fresh connection id on each call; the test needs only that a connection exists.
    /// </summary>
    private sealed class Connection : IHostConnectionContext
    {
        public ConnectionContainer GetConnection() => new() { ConnectionId = Guid.NewGuid() };
    }

    [Fact]
    public async Task CodeFlowHandlerStaysUsableAfterTheStoredTokenFailsToLoad()
    {
        // The token store holds an entry without access_token, so reloading it throws on every call.
        var store = new ConnectivityClient(
            new HttpClient(new ReplyHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{}", Encoding.UTF8, "application/json") })),
            Options.Create(new ConnectivityOptions { BaseUrl = "http://store/" }));
        // The inner handler answers 200 to anything, so any exception must come from the token
        // step.
        using var client = new HttpClient(new OAuth2CodeFlowHandler(new OAuth2CodeFlowBase(), store, NullLogger<OAuth2CodeFlowHandler>.Instance, new Connection())
        {
            InnerHandler = new ReplyHandler(_ => new HttpResponseMessage(HttpStatusCode.OK))
        });

        // The second call must fail the same way rather than wait forever for the token semaphore.
        for (var call = 0; call < 2; call++)
        {
            // WaitAsync turns a hang into a TimeoutException, which fails the check because
            // ThrowsAsync requires exactly Exception.
            var error = await Assert.ThrowsAsync<Exception>(() => client.GetAsync("http://api/meals").WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Contains("access_token", error.Message);
        }
    }
}
