using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PELNERIX.Hosting;
using PELNERIX.Hosting.Action;
using PELNERIX.Hosting.CacheWriter;
using PELNERIX.Hosting.Client;
using PELNERIX.Hosting.Client.AppNetwork;
using PELNERIX.Hosting.Client.AppNetworkExplorer;

namespace Connector.Tests;

public class PlatformClientTests
{
    private sealed class JsonHandler(Func<HttpRequestMessage, string> body) : HttpMessageHandler
    {
        public List<string> Bodies { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Content != null)
            {
                Bodies.Add(await request.Content.ReadAsStringAsync(cancellationToken));
            }
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body(request), Encoding.UTF8, "application/json") };
        }
    }

    private static AppNetworkClient Client(HttpMessageHandler handler) =>
        new(new HttpClient(handler), Options.Create(new AppNetworkOptions { BaseUrl = "http://platform.test/", ApiKey = "key" }));

    [Fact]
    public async Task AppNetworkResponsesKeepTheirRawBodyReadable()
    {
        var handler = new JsonHandler(r => r.RequestUri!.AbsolutePath.EndsWith("/changes") ? "[]" : "{\"data\":[]}");
        var client = Client(handler);
        var explorer = new AppNetworkExplorerClient(new HttpClient(handler), Options.Create(new AppNetworkExplorerOptions { BaseUrl = "http://explorer.test/" }));
        var responses = new List<WrappedHttpResponse>
        {
            await client.GetQueuedAction(Guid.NewGuid()),
            await client.GetQueuedActions("s", "meal-planner/app/1/meal-planning"),
            await client.SubscriberHasQueuedActions("s", "meal-planner", "app", "1"),
            await client.QueueAction("s", new ActionPath("meal-planner", "app", 1, "meal-planning", "get-by-day"), new { day = 1 }),
            await client.GetDataObjectByPath("meal-planner/app/1/meal-planning"),
            await client.CreateChangeSession("s", "meal-planner/app/1/meal-planning"),
            await client.CloseChangeSession("s", "meal-planner/app/1/meal-planning", Guid.NewGuid()),
            await client.PostChangesToSession("s", "meal-planner/app/1/meal-planning", Guid.NewGuid(), []),
            await explorer.GetCacheRecord<object>("meals", Guid.NewGuid()),
        };

        Assert.All(responses, r => Assert.NotEmpty(new StreamReader(r.RawContent!).ReadToEnd()));
    }

    private sealed record Meal(string Id, string Name);

    private sealed class MealReader : IDataReader
    {
        public Task<IEnumerable<object>> GetDataAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IEnumerable<object>>([new Meal("1", "soup"), new Meal("2", "salad")]);
    }

    private sealed class MealKeys : IKeyResolver
    {
        public string ResolveKeyForObject(object obj) => ((Meal)obj).Id;
    }

    private sealed class MealCacheWriter : CacheWriterService
    {
        public MealCacheWriter(IHostContext hostContext, IAppNetworkClient client)
            : base(hostContext, NullLogger<CacheWriterService>.Instance, client, null!) =>
            RegisterDataReader<MealReader>("meal-planner/app/1/meal-planning", new CacheWriterObjectConfig { UploadObject = true },
                new DataReaderSettings { UseChangeDetection = true });

        protected override IKeyResolver GetKeyResolver(string dataObjectPointer) => new MealKeys();
    }

    [Fact]
    public async Task LegacyCacheWriterSendsEachChangedRecordUnderItsOwnKey()
    {
        var handler = new JsonHandler(r => r.RequestUri!.AbsolutePath switch
        {
            var path when path.EndsWith("/sessions") => $"{{\"sessionId\":\"{Guid.NewGuid()}\"}}",
            var path when path.EndsWith("/changes") => "[{\"key\":\"1\",\"result\":\"NEW\"},{\"key\":\"2\",\"result\":\"CHANGE\"}]",
            var path when path.EndsWith("/close") => "{\"total\":0,\"items\":[]}",
            _ => "{}"
        });
        var services = new ServiceCollection().AddSingleton<MealReader>();
        var hostContext = new HostContext(new Subscriber { UrlPart = "s" }, null!, null!, null!, null!, null!, services);

        await new MealCacheWriter(hostContext, Client(handler)).RunAsync(CancellationToken.None);

        Assert.Contains("\"key\":\"2\"", handler.Bodies[0]);
        Assert.Equal("[{\"operation\":\"insert\",\"key\":\"1\",\"data\":{\"Id\":\"1\",\"Name\":\"soup\"}}," +
            "{\"operation\":\"update\",\"key\":\"2\",\"data\":{\"Id\":\"2\",\"Name\":\"salad\"}}]", handler.Bodies[1]);
    }
}
