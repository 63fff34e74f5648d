using System.Net;
using Connector.Client;

namespace Connector.Tests;

public class ApiClientTests
{
    [Fact]
    public async Task SendsThePageAndTheLastSyncTimeInTheQuery()
    {
        Uri? sent = null;
        var body = "{\"page\":2,\"items\":[]}";
        var client = new ApiClient(new HttpClient(new ReplyHandler(request =>
        {
            sent = request.RequestUri;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) };
        })) { BaseAddress = new Uri("http://127.0.0.1/") });

        await client.GetRecords<object>("mealplanner/records", 2);
        Assert.Equal("?page=2", sent!.Query);

        body = "[]";
        await client.GetRecordsSince<object>("mealplanner/records", "2020-06-01T00:00:00+00:00");
        Assert.Equal("?since=2020-06-01T00%3A00%3A00%2B00%3A00", sent!.Query);
    }
}
