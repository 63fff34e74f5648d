using System.Net;
using System.Reflection;

namespace Connector.Tests;

/// <summary>
/// Calls the connector's ApiClient directly. The test project does not reference the connector's
/// assembly, so the built Connector.dll is loaded and its methods are called by reflection.
/// </summary>
public class ApiClientTests
{
    private static readonly Lazy<Type> ApiClient = new(() =>
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Connector.slnx")))
            root = Path.GetDirectoryName(root)!;
        var configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
        return Assembly.LoadFrom(Path.Combine(root, "003_Connector", "bin", configuration, "net10.0", "Connector.dll")).GetType("Connector.Client.ApiClient")!;
    });

    [Theory]
    [InlineData("GetRecords", 2, "{\"page\":2,\"items\":[]}", "?page=2")]
    [InlineData("GetRecordsSince", "2020-06-01T00:00:00+00:00", "[]", "?since=2020-06-01T00%3A00%3A00%2B00%3A00")]
    public async Task SendsTheArgumentInTheQuery(string method, object argument, string body, string query)
    {
        var handler = new RecordingHandler(body);
        var client = Activator.CreateInstance(ApiClient.Value, new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1/") });

        var call = (Task)ApiClient.Value.GetMethod(method)!.MakeGenericMethod(typeof(object)).Invoke(client, ["mealplanner/records", argument, CancellationToken.None])!;
        await call;

        Assert.Equal(query, handler.Uri!.Query);
    }

    private sealed class RecordingHandler(string body) : HttpMessageHandler
    {
        public Uri? Uri { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Uri = request.RequestUri;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
        }
    }
}
