using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Galmeza.Connector.SDK.Client.AuthTypes;
using Galmeza.Connector.SDK.Test.Local;
using Galmeza.Connector.SDK.Test.Local.Client;
using Galmeza.Connector.SDK.Test.Local.Client.Cache;
using Galmeza.Connector.SDK.Test.Local.Client.Validation;
using Json.Schema;
using Microsoft.Extensions.Logging.Abstractions;
using PELNERIX.Hosting.CacheWriter;
using PELNERIX.Hosting.Client.AppNetwork.Models;
using PELNERIX.Hosting.SystemInterface;

namespace Connector.Tests;

public class LocalHarnessTests
{
    [Theory]
    [InlineData("sku/A1")]
    [InlineData("sku/A%201")]
    public async Task SyncAnswersARepeatedKeyOnceWithAConflictAndDoesNotProcessIt(string key)
    {
        var validator = new CountingValidator();
        var client = new LocalAppNetworkClient(DispatchProxy.Create<ITestDataSource, Answers>(), validator,
            DispatchProxy.Create<ICacheRepository, Answers>(), NullLogger<LocalAppNetworkClient>.Instance);

        var response = await client.SyncChanges("local", (DataObjectPath)"meal-planner/app/1/meal-planning",
            [new SyncOperation("update", key, new { }), new SyncOperation("update", key, new { })]);
        var results = (await response.Content.ReadFromJsonAsync<SyncedItemResponse[]>())!;

        Assert.Equal(["Success", "Failed"], results.Select(r => r.Status));
        Assert.Equal(409, results[1].Error.Code);
        Assert.Equal(1, validator.Calls);
    }

    [Fact]
    public async Task RejectedCodeExchangeIsNotReturnedAsAToken()
    {
        // The local client is internal and exchanges the code in a private method: reached by reflection.
        var type = typeof(ITestDataSource).Assembly.GetType("Galmeza.Connector.SDK.Client.ConnectivityApi.LocalConnectivityClient")!;
        var client = Activator.CreateInstance(type, DispatchProxy.Create<ITestDataSource, Answers>(), null)!;
        var exchange = type.GetMethod("EgalmezaCodeForToken", BindingFlags.NonPublic | BindingFlags.Instance)!;

        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var tokenEndpoint = new HttpListener();
        tokenEndpoint.Prefixes.Add($"http://localhost:{port}/");
        tokenEndpoint.Start();
        var answer = Task.Run(async () =>
        {
            var context = await tokenEndpoint.GetContextAsync();
            context.Response.StatusCode = 400;
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("{\"error\":\"invalid_grant\"}"));
            context.Response.Close();
        });

        var config = new OAuth2CodeFlowBase { TokenUrl = $"http://localhost:{port}/token", ClientId = "a", ClientSecret = "b" };
        await Assert.ThrowsAsync<HttpRequestException>(() => (Task<string>)exchange.Invoke(client, ["expired-code", config])!);
        await answer;
    }

    public class Answers : DispatchProxy
    {
        protected override object? Invoke(MethodInfo? method, object?[]? args) =>
            method!.ReturnType == typeof(bool) ? true : method.ReturnType == typeof(Task) ? Task.CompletedTask : null;
    }

    private sealed class CountingValidator : IAppNetworkServerValidator
    {
        public int Calls { get; private set; }

        public Task<SyncedItemResponse> ProcessOperation(JsonSchema schema, SyncOperation syncOperation, CacheSyncContext syncContext)
        {
            Calls++;
            return Task.FromResult(new SyncedItemResponse { Operation = syncOperation.Operation, Status = "Success", Keys = [syncOperation.Key] });
        }
    }
}
