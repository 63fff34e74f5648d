using System.Net;
using System.Text;
using Microsoft.Extensions.Options;
using PELNERIX.Hosting.Action;
using PELNERIX.Hosting.Client;
using PELNERIX.Hosting.Client.AppNetwork;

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
        var client = Client(new JsonHandler(r => r.RequestUri!.AbsolutePath.EndsWith("/changes") ? "[]" : "{\"data\":[]}"));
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
        };

        Assert.All(responses, r => Assert.NotEmpty(new StreamReader(r.RawContent!).ReadToEnd()));
    }
}
