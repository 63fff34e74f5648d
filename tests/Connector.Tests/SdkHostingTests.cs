using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using Galmeza.Connector.SDK.Abstraction.Change;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Client.FileApi;
using Galmeza.Connector.SDK.FileConnectivity;
using Galmeza.Connector.SDK.Hosting.Configuration;
using Galmeza.Connector.SDK.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using PELNERIX.Hosting;
using PELNERIX.Hosting.CacheWriter;

namespace Connector.Tests;

public class SdkHostingTests
{
    [Fact]
    public async Task FilePointerPrefersTheEncodedFilenameOfContentDisposition()
    {
        var retriever = new Retriever(() => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent([]) { Headers = { ContentDisposition = ContentDispositionHeaderValue.Parse("attachment; filename=\"resume.pdf\"; filename*=UTF-8''r%C3%A9sum%C3%A9.pdf") } }
        });
        // Initialize is internal; the host calls it before a run.
        typeof(FilePointerHandler).GetMethod("Initialize", BindingFlags.Static | BindingFlags.NonPublic)!
            .Invoke(null, [retriever, null, NullLogger<FilePointerHandler>.Instance, 1]);

        var pointer = await FilePointerHandler.CreateFilePointerAsync("http://files.test/resume");

        Assert.Equal("résumé.pdf", pointer.Filename);
    }

    [Fact]
    public void ConnectorDefinitionWithoutKeyOrUrlPartBuildsEndpoints()
    {
        var definition = new ConnectorDefinition { Key = " ", Modules = [new ModuleDefinition { Id = "m", UrlPart = "app", Version = 1 }] };

        Assert.Equal("/app/1/templates", definition.BuildDataObjectEndpoint("m", "templates"));
    }

    [Fact]
    public void ExtractionGivesADefaultKeyResolverOnlyToTheDefinitionThatSetsOne()
    {
        var entryAssembly = Assembly.GetEntryAssembly();
        Assembly.SetEntryAssembly(typeof(SdkHostingTests).Assembly);
        try
        {
            var connector = new ConnectorDefinition { Key = "c", Modules = [new ModuleDefinition { Id = "a", Key = "a" }, new ModuleDefinition { Id = "b", Key = "b" }] };
            new ExtractionReportCreator(NullLogger<ExtractionReportCreator>.Instance, connector).TryCreateExtractionReport(out var report);

            Assert.Equal(["a"], report.DefaultKeyResolvers.Keys);
        }
        finally
        {
            Assembly.SetEntryAssembly(entryAssembly);
        }
    }

    [Fact]
    public void AnalyzeTypeStructureReportsTheEnumeratedElement()
    {
        Assert.Equal(typeof(KeyValuePair<string, int>), typeof(Dictionary<string, int>).AnalyzeTypeStructure().elementType);
    }

    [Fact]
    public async Task StageFileAcceptsAContentTypeWithParameters()
    {
        MediaTypeHeaderValue? sent = null;
        var handler = new ReplyHandler(request =>
        {
            sent = ((MultipartFormDataContent)request.Content!).First().Headers.ContentType;
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"token\":\"t\",\"size\":1}") };
        });
        var client = new FileApiClient(new HttpClient(handler), Options.Create(new FileApiOptions { BaseUrl = "http://files.test/" }));

        var response = await client.StageFile(new MemoryStream([1]), "a.txt", "text/plain; charset=utf-8", 1, "meal-planner");

        Assert.True(response.Successful);
        Assert.Equal("utf-8", sent!.CharSet);
    }

    private sealed class Retriever(Func<HttpResponseMessage> respond) : IFilePointerRetrieverClient
    {
        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken = default) =>
            Task.FromResult(respond());
    }

    // The extraction scans the entry assembly; the test sets it to this one, which holds these.
    private sealed class Registration : IConnectorRegistration<object>
    {
        public void ConfigureServices(IServiceCollection serviceCollection, IHostContext hostContext) { }
        public void RegisterServiceDefinitions(IServiceCollection serviceCollection) { }
    }

    private sealed class WithDefaultResolver : CacheWriterDefinition
    {
        public override string ModuleId => "a";
        public override IDataObjectChangeDetectorProvider ConfigureChangeDetectorProvider(IChangeDetectorFactory factory, ConnectorDefinition connectorDefinition)
        {
            factory.CreateProviderOptionsWithDefaultIdKey();
            return null!;
        }
    }

    private sealed class WithoutDefaultResolver : CacheWriterDefinition
    {
        public override string ModuleId => "b";
        public override IDataObjectChangeDetectorProvider ConfigureChangeDetectorProvider(IChangeDetectorFactory factory, ConnectorDefinition connectorDefinition)
        {
            factory.CreateProviderOptionsWithNoDefaultResolver();
            return null!;
        }
    }

    private abstract class CacheWriterDefinition : BaseCacheWriterServiceDefinition<object>
    {
        public override Type ServiceType => typeof(object);
        public override void ConfigureServiceDependencies(IServiceCollection serviceCollection, string serviceConfigJson) { }
        public override void ConfigureService(ICacheWriterService service, object config) { }
    }
}
