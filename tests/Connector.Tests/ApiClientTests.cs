using System.Net;
using Connector.Client;

namespace Connector.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task SendsThePageAndTheLastSyncTimeInTheQuery()
    {
        var handler = new RecordingHandler();
        var client = new ApiClient(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1/") });

        handler.Body = "{\"page\":2,\"items\":[]}";
        await client.GetRecords<object>("mealplanner/records", 2);
        Assert.Equal("?page=2", handler.Uri!.Query);

        handler.Body = "[]";
        await client.GetRecordsSince<object>("mealplanner/records", "2020-06-01T00:00:00+00:00");
        Assert.Equal("?since=2020-06-01T00%3A00%3A00%2B00%3A00", handler.Uri!.Query);
    }

    private sealed class RecordingHandler : HttpMessageHandler
    {
        public Uri? Uri { get; private set; }
        public string Body { get; set; } = "";

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Uri = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Body) });
        }
    }
}
