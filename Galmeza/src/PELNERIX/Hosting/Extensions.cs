/*
 * Builds the host for a connector service run and supplies small helpers used around it.
 * UseGenericServiceRun sets up layered configuration, a console-only Serilog logger for the host,
 * telemetry, options sections and token-authenticated HTTP clients. When a registration is given,
 * it also registers the connector definition and exactly one hosted service. The two
 * ConfigureServiceRun*Logging methods replace the global Serilog logger with one enriched from the
 * service run request. They take verbosity first from LoggingOptions and then from the run's
 * configuration JSON, which they read through TryJsonParse. The other members are standalone
 * helpers for batching, MD5 hex, URL escaping, service names, nested JSON lookup and mapping CLR
 * types to schema categories.
 */
#pragma warning disable S1006
#pragma warning disable S107
using PELNERIX.Hosting.Client;
using PELNERIX.Hosting.Client.AppNetwork;
using PELNERIX.Hosting.Client.AppNetworkExplorer;
using PELNERIX.Hosting.Client.JobApi;
using PELNERIX.Hosting.Client.PortalApi;
using PELNERIX.Hosting.Client.TokenStorage;
using PELNERIX.Hosting.ServiceRun;
using PELNERIX.Hosting.Telemetry;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WorkerService;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Compact;
using Serilog.Sinks.Http;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Galmeza.Connector.SDK;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.Client.ConnectivityApi;
using Galmeza.Connector.SDK.Client.FileApi;
using Galmeza.Connector.SDK.Hosting;
using Galmeza.Connector.SDK.Hosting.Configuration;
using Galmeza.Connector.SDK.Metadata;
using Galmeza.Connector.SDK.Metadata.SchemaGeneration;
using Galmeza.Connector.SDK.Telemetry;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace PELNERIX.Hosting;

public static class Extensions
{
    /// <summary>
    /// Sets up Serilog for a service run with console output as rendered compact JSON, and always
    /// adds the HTTP log-shipping sink. LogIngressUrl must therefore be set, because this method
    /// does not check it for null or blank.
    /// </summary>
    public static void ConfigureServiceRunFormattedLogging(
        this IServiceCollection serviceCollection,
        IHostContext hostContext,
        IOptions<LoggingOptions> loggingOptions)
    {
        // An unparsable or missing Verbosity falls back to Warning. The run configuration JSON's
        // Logging:Verbosity, parsed below, overrides both this fallback and the options value.
        if (!Enum.TryParse(loggingOptions.Value.Verbosity, out LogEventLevel topLevelVerbosity))
            topLevelVerbosity = LogEventLevel.Warning;

        // Enum.TryParse is case-sensitive and also accepts numeric text, so "Information" or "2"
        // selects Information while "information" keeps the earlier level. JSON that fails to
        // parse, or has no Logging:Verbosity, also keeps it.
        if (hostContext.GetServiceRunRequest().ConfigurationJson.TryJsonParse(out JsonDocument? document))
        {
            using JsonDocument parsedDocument = document!;
            JsonElement root = parsedDocument.RootElement;

            if (root.TryGetProperty("Logging", out JsonElement logging) &&
                logging.TryGetProperty("Verbosity", out JsonElement verbosityElement))
                if (Enum.TryParse(verbosityElement.GetString(),
                        out LogEventLevel configLevel))
                    topLevelVerbosity = configLevel;
        }

        // The overrides match source contexts by prefix. With a run level of Error, a logger under
        // "Galmeza..." still writes Information. With Verbose, its Debug events are dropped. Every
        // event carries JobId and SubscriberId.
        LoggerConfiguration loggerConfiguration = new LoggerConfiguration()
            .Enrich.FromLogContext()
            .Enrich.WithProperty("JobId", hostContext.GetServiceRunRequest().JobId)
            .Enrich.WithProperty("SubscriberId", hostContext.GetSubscriber().Id)
            .MinimumLevel.Is(topLevelVerbosity)
            .MinimumLevel.Override("Attachments", LogEventLevel.Information)
            .MinimumLevel.Override("PELNERIX", LogEventLevel.Information)
            .MinimumLevel.Override("Tools.Cdx", LogEventLevel.Information)
            .MinimumLevel.Override("Galmeza", LogEventLevel.Information)
            .WriteTo.Console(new RenderedCompactJsonFormatter());

        string url = loggingOptions.Value.LogIngressUrl;

        // queueLimitBytes: null leaves the HTTP sink's in-memory queue without a size limit.
        // SerilogBatchFormatter shapes each posted batch.
        loggerConfiguration = loggerConfiguration
            .WriteTo.Http(url,
                queueLimitBytes: null,
                batchFormatter: new SerilogBatchFormatter());

        // Log.Logger is process-wide, so each call replaces whatever global logger was set before,
        // including one from an earlier call of either ConfigureServiceRun method.
        Log.Logger = loggerConfiguration.CreateLogger();

        serviceCollection.AddLogging(builder =>
        {
            // With no logger argument AddSerilog uses the static Log.Logger. dispose: true closes
            // and flushes it when the logging provider is disposed.
            builder.AddSerilog(dispose: true);
        });
    }

    /// <summary>
    /// Builds the same pipeline as ConfigureServiceRunFormattedLogging, with three differences. A
    /// missing or unparsable Verbosity falls back to Debug rather than Warning. Console output is
    /// plain text. The HTTP sink is added only when LogIngressUrl has content, so this variant runs
    /// without a log endpoint.
    /// </summary>
    public static void ConfigureServiceRunLogging(
        this IServiceCollection serviceCollection,
        IHostContext hostContext,
        IOptions<LoggingOptions> loggingOptions)
    {
        if (!Enum.TryParse(loggingOptions.Value.Verbosity, out LogEventLevel topLevelVerbosity))
            topLevelVerbosity = LogEventLevel.Debug;

        if (hostContext.GetServiceRunRequest().ConfigurationJson.TryJsonParse(out JsonDocument? document))
        {
            using JsonDocument parsedDocument = document!;
            JsonElement root = parsedDocument.RootElement;

            if (root.TryGetProperty("Logging", out JsonElement logging) &&
                logging.TryGetProperty("Verbosity", out JsonElement verbosityElement))
                if (Enum.TryParse(verbosityElement.GetString(),
                        out LogEventLevel configLevel))
                    topLevelVerbosity = configLevel;
        }

        LoggerConfiguration loggerConfiguration = new LoggerConfiguration()
            .Enrich.FromLogContext()
            .Enrich.WithProperty("JobId", hostContext.GetServiceRunRequest().JobId)
            .Enrich.WithProperty("SubscriberId", hostContext.GetSubscriber().Id)
            .MinimumLevel.Is(topLevelVerbosity)
            .MinimumLevel.Override("Attachments", LogEventLevel.Information)
            .MinimumLevel.Override("PELNERIX", LogEventLevel.Information)
            .MinimumLevel.Override("Tools.Cdx", LogEventLevel.Information)
            .MinimumLevel.Override("Galmeza", LogEventLevel.Information)
            .WriteTo.Console();

        // A null, empty or whitespace URL leaves the console as the only sink.
        if (!string.IsNullOrWhiteSpace(loggingOptions.Value.LogIngressUrl))
        {
            string url = loggingOptions.Value.LogIngressUrl;

            loggerConfiguration = loggerConfiguration
                .WriteTo.Http(url,
                    queueLimitBytes: null,
                    batchFormatter: new SerilogBatchFormatter());
        }

        Log.Logger = loggerConfiguration.CreateLogger();

        serviceCollection.AddLogging(builder =>
        {
            builder.AddSerilog(dispose: true);
        });
    }

    /// <summary>
    /// Passes a null registration, so the final branch of service setup is skipped. The host then
    /// gets configuration, logging, telemetry and clients, but no connector definition and no
    /// hosted service.
    /// </summary>
    public static IHostBuilder UseGenericServiceRun<T>(this IHostBuilder hostBuilder, string[] args)
        where T : IServiceRunner
    {
        return UseGenericServiceRun<T>(hostBuilder, null!, args);
    }

    public static IHostBuilder UseGenericServiceRun<T>(this IHostBuilder hostBuilder,
        IConnectorRegistration registration, string[] args)
        where T : IServiceRunner
    {
        hostBuilder
            .ConfigureAppConfiguration((context, builder) =>
            {
                // At this point the context holds the host configuration, before the sources added
                // below. IsLocal must therefore already be present there, and the appsettings
                // file, environment variables and args added below cannot change this check.
                CommandLineOptions commandLineOptions = new();
                context.Configuration.Bind(commandLineOptions);

                string appsettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");

                // Outside local mode a missing appsettings.json ends the process with exit code 1
                // before the host is built. In local mode the file is optional.
                if (!File.Exists(appsettingsPath) && !commandLineOptions.IsLocal)
                {
                    Console.Error.WriteLine("App Settings file not found. This file is required when not running locally.");
                    Environment.Exit(1);
                }

                // Later sources override earlier ones for the same key: command-line args beat
                // environment variables, which beat appsettings.json.
                builder.AddJsonFile(appsettingsPath, optional: commandLineOptions.IsLocal);

                builder.AddEnvironmentVariables();

                builder.AddCommandLine(args);
            })
            .ConfigureLogging((context, builder) =>
            {
                // context.Configuration now includes the sources added above, so IsLocal can come
                // from any of them.
                CommandLineOptions commandLineOptions = new();
                context.Configuration.Bind(commandLineOptions);

                // This logger writes only to the console: plain text in local mode, rendered
                // compact JSON otherwise. Below Warning, only PELNERIX and Galmeza sources pass,
                // at Information and above.
                LoggerConfiguration loggerConfiguration = new LoggerConfiguration()
                    .MinimumLevel.Is(LogEventLevel.Warning)
                    .Enrich.FromLogContext()
                    .MinimumLevel.Override("PELNERIX", LogEventLevel.Information)
                    .MinimumLevel.Override("Galmeza", LogEventLevel.Information);

                if (commandLineOptions.IsLocal)
                {
                    loggerConfiguration.WriteTo.Console();
                }
                else
                {
                    loggerConfiguration.WriteTo.Console(new RenderedCompactJsonFormatter());
                }

                Logger logger = loggerConfiguration.CreateLogger();

                // Removes every earlier provider so Serilog is the only one. The true passed to
                // AddSerilog disposes this logger together with the provider.
                builder.ClearProviders();

                // These filters run in Microsoft.Extensions.Logging, so Microsoft and System.Net
                // events below Warning never reach Serilog.
                builder.AddFilter("Microsoft", LogLevel.Warning)
                    .AddFilter("System.Net", LogLevel.Warning)
                    .AddSerilog(logger, true);
            })
            .ConfigureServices((context, serviceCollection) =>
            {
                // The telemetry initializers and TelemetryContext are registered in both modes.
                serviceCollection.AddSingleton<ITelemetryInitializer, UnauthorizedTelemetryInitializer>();
                serviceCollection.AddSingleton<ITelemetryInitializer, ContextPropertiesInitializer>();
                serviceCollection.AddSingleton(new TelemetryContext());

                CommandLineOptions commandLineOptions = new CommandLineOptions();
                context.Configuration.Bind(commandLineOptions);

                if (commandLineOptions.IsLocal)
                {
                    Console.WriteLine("Running Connector in local mode.");
                }

                // Outside local mode the Application Insights worker service is added with live
                // metrics, performance counters and heartbeat turned off. Locally, a bare
                // TelemetryConfiguration and TelemetryClient are registered so services that take
                // a TelemetryClient still resolve.
                if (!commandLineOptions.IsLocal)
                {
                    serviceCollection.AddApplicationInsightsTelemetryWorkerService(new ApplicationInsightsServiceOptions
                    {
                        EnableQuickPulseMetricStream = false,
                        EnablePerformanceCounterCollectionModule = false,
                        EnableHeartbeat = false
                    });
                }
                else
                {
                    TelemetryConfiguration telemetryConfig = new TelemetryConfiguration();
                    serviceCollection.AddSingleton(telemetryConfig);
                    serviceCollection.AddSingleton(new TelemetryClient(telemetryConfig));
                }

                serviceCollection.AddSingleton<IActionObjectTracker, ActionObjectTracker>();
                serviceCollection.AddSingleton<Galmeza.Connector.SDK.Hosting.Configuration.IConfigurationParser,
                    JsonConfigurationParser>();
                serviceCollection.AddSingleton<IContextFactory, ContextFactory>();
                serviceCollection.AddSingleton<Galmeza.Connector.SDK.Abstraction.Telemetry.ITelemetryClient,
                    ConnectorTelemetryClient>();

                // T is registered as the singleton IServiceRunner, and commandLineOptions is
                // shared as an instance so other services see the same bound flags.
                serviceCollection.AddSingleton(typeof(IServiceRunner), typeof(T));
                serviceCollection.AddSingleton<IConnectionTestRunner, ConnectionTestRunner>();
                serviceCollection.AddSingleton(commandLineOptions);

                // Each options type binds to its named section. The Logging section feeds the
                // LoggingOptions read by the ConfigureServiceRun methods.
                serviceCollection.Configure<PortalApiOptions>(context.Configuration.GetSection("PortalApi"));
                serviceCollection.Configure<PELNERIX.Hosting.Client.IdentityOptions>(
                    context.Configuration.GetSection("Identity"));
                serviceCollection.Configure<ConnectivityOptions>(context.Configuration.GetSection("Connectivity"));
                serviceCollection.Configure<AppNetworkExplorerOptions>(
                    context.Configuration.GetSection("AppNetworkExplorer"));
                serviceCollection.Configure<TokenStorageOptions>(context.Configuration.GetSection("TokenStorage"));
                serviceCollection.Configure<AppNetworkOptions>(context.Configuration.GetSection("AppNetwork"));
                serviceCollection.Configure<LoggingOptions>(context.Configuration.GetSection("Logging"));
                serviceCollection.Configure<JobApiOptions>(context.Configuration.GetSection("JobApi"));
                serviceCollection.Configure<FileApiOptions>(context.Configuration.GetSection("FileApi"));

                // These five typed clients are registered only outside local mode. For the four
                // authenticated clients, IdentityJwtHandler is added first and so is outermost,
                // which places RetryPolicyHandler inside it, nearer the network.
                if (!commandLineOptions.IsLocal)
                {
                    serviceCollection.AddHttpClient<IPortalApiClient, PortalApiClient>()
                        .AddHttpMessageHandler<IdentityJwtHandler>()
                        .AddHttpMessageHandler<RetryPolicyHandler>();
                    serviceCollection.AddHttpClient<IJobApiClient, JobApiClient>()
                        .AddHttpMessageHandler<IdentityJwtHandler>()
                        .AddHttpMessageHandler<RetryPolicyHandler>();
                    serviceCollection.AddHttpClient<IConnectivityClient, ConnectivityClient>()
                        .AddHttpMessageHandler<IdentityJwtHandler>()
                        .AddHttpMessageHandler<RetryPolicyHandler>();
                    serviceCollection.AddHttpClient<Galmeza.Connector.SDK.Client.FileApi.IFileApiClient,
                            FileApiClient>()
                        .AddHttpMessageHandler<IdentityJwtHandler>()
                        .AddHttpMessageHandler<RetryPolicyHandler>();
                    // The file pointer client gets no IdentityJwtHandler and a ten-minute timeout
                    // instead of HttpClient's default of 100 seconds.
                    serviceCollection.AddHttpClient<Galmeza.Connector.SDK.Client.FileApi.IFilePointerRetrieverClient,
                            FilePointerRetrieverClient>(
                            client =>
                            {
                                client.Timeout = TimeSpan.FromMinutes(10);
                            })
                        .AddHttpMessageHandler<RetryPolicyHandler>();
                }

                // Registers the plain IHttpClientFactory in both modes.
                serviceCollection.AddHttpClient();

                // The delegating handlers are transient because the client factory creates a fresh
                // handler instance for each handler chain it builds.
                serviceCollection.AddTransient<RetryPolicyHandler>();
                serviceCollection.AddTransient<IdentityJwtHandler>();

                // The factory returns the provider that is resolving it.
                serviceCollection.AddSingleton<IServiceProvider>(service => service);
                serviceCollection.AddSingleton<IConnectorServiceProvider, ConnectorServiceProvider>();

                if (registration != null)
                {
                    // The definition is parsed once, eagerly, by a new JsonConfigurationParser
                    // during registration rather than through the container. That one instance is
                    // then shared as a singleton.
                    ConnectorDefinition definition = new JsonConfigurationParser()
                        .ParseConfiguration()!;

                    serviceCollection.AddSingleton(definition);
                    serviceCollection.AddSingleton(registration);

                    // The connector's own registrations come after the defaults above. Because
                    // single resolution takes the last registration, a connector can replace any
                    // earlier service.
                    registration.RegisterServiceDefinitions(serviceCollection);

                    // Exactly one hosted service is added: metadata extraction when the flag is
                    // set, otherwise RunService.
                    if (commandLineOptions.ExtractConnectorMetadata)
                    {
                        serviceCollection.AddSingleton<ISchemaBuilder, SchemaBuilder>();
                        serviceCollection.AddTransient<MetadataCreator>();
                        serviceCollection.AddTransient<ExtractionReportCreator>();
                        serviceCollection.AddHostedService<ExtractConnectorMetadataService>();
                    }
                    else
                    {
                        serviceCollection.AddHostedService<RunService>();
                    }
                }
            });
        return hostBuilder;
    }

    /// <summary>
    /// Lazily splits source into consecutive chunks of up to batchSize, all sharing one enumerator.
    /// Each inner sequence must be fully enumerated before the next outer step, because both
    /// advance the same enumerator. For example, five items with batchSize 2 give [1,2], [3,4],
    /// [5]. A batchSize of 1 or less gives single-element batches.
    /// </summary>
    public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> source, int batchSize)
    {
        using IEnumerator<T>? enumerator = source.GetEnumerator();
        while (enumerator.MoveNext())
        {
            yield return YieldBatchElements(enumerator, batchSize - 1);
        }
    }

    /// <summary>
    /// The caller's MoveNext has already positioned Current on the first element. Here batchSize
    /// counts the extra elements taken after it, so the loop stops early when the source runs out.
    /// </summary>
    private static IEnumerable<T> YieldBatchElements<T>(IEnumerator<T> source, int batchSize)
    {
        yield return source.Current;

        for (int i = 0; i < batchSize && source.MoveNext(); i++)
        {
            yield return source.Current;
        }
    }

    /// <summary>
    /// Hashes the UTF-8 bytes of input and returns the 16-byte digest as 32 uppercase hex
    /// characters, two per byte via "X2". The hash depends on case, so "a" and "A" give different
    /// results.
    /// </summary>
    public static string ToMd5(this string input)
    {
        using MD5 md5 = MD5.Create();
        byte[] inputBytes = Encoding.UTF8.GetBytes(input);
        byte[] hashBytes = md5.ComputeHash(inputBytes);

        StringBuilder sb = new StringBuilder();
        foreach (byte t in hashBytes)
        {
            sb.Append(t.ToString("X2"));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Never throws. On failure, document and exception come back as null despite their
    /// non-nullable types. The caller owns the returned JsonDocument, which is IDisposable.
    /// </summary>
    public static bool TryJsonParse(this string json, out JsonDocument document, out Exception exception)
    {
        try
        {
            // Parse uses default options, so JSON comments or trailing commas fail. A null json
            // throws ArgumentNullException, which the catch turns into false.
            document = JsonDocument.Parse(json);
            exception = null!;
            return true;
        }

        catch (Exception e)
        {
            exception = e;
            document = null!;
            return false;
        }
    }


    /// <summary>
    /// Discards the exception, but the caller still owns and must dispose the returned document.
    /// </summary>
    public static bool TryJsonParse(this string json, out JsonDocument document)
    {
        return TryJsonParse(json, out document, out _);
    }

    /// <summary>
    /// Only checks that json parses. The document is disposed at once, and a failed parse leaves it
    /// null, hence the null-conditional.
    /// </summary>
    public static bool TryJsonParse(this string json)
    {
        var parsed = TryJsonParse(json, out var document, out _);
        document?.Dispose();
        return parsed;
    }

    /// <summary>
    /// If unescaping and re-escaping reproduces s, s is returned unchanged. Otherwise s is escaped
    /// as-is. Traces: "a b" becomes "a%20b", "a%20b" stays "a%20b", and "100%" becomes "100%25"
    /// because the lone percent sign is escaped.
    /// </summary>
    public static string SafeEscapeDataString(this string s)
    {
        // Решает проблему с url encoding. Если строка уже была получена через Url.Encode, не требует повторного Url.Encode.
        if (Uri.EscapeDataString(Uri.UnescapeDataString(s)) == s) return s;

        return Uri.EscapeDataString(s);
    }

    public static string BuildServiceName<T>(this IActionHandlerServiceDefinition<T> handlerServiceDefinition,
        ConnectorDefinition connectorDefinition)
    {
        // Single throws when no module, or more than one, has the handler's ModuleId. For example,
        // UrlPart "crm", module UrlPart "contacts" and Version "v1" give "crm/contacts/v1 Action
        // Processor".
        ModuleDefinition module = connectorDefinition.Modules.Single(s => s.Id == handlerServiceDefinition.ModuleId);
        return $"{connectorDefinition.UrlPart}/{module.UrlPart}/{module.Version} Action Processor";
    }

    public static string BuildServiceName<T>(this ICacheWriterServiceDefinition<T> cacheWriterServiceDefinition,
        ConnectorDefinition connectorDefinition)
    {
        // Uses the same lookup rule as the action handler overload, with the suffix "Cache
        // Writer".
        ModuleDefinition module =
            connectorDefinition.Modules.Single(s => s.Id == cacheWriterServiceDefinition.ModuleId);
        return $"{connectorDefinition.UrlPart}/{module.UrlPart}/{module.Version} Cache Writer";
    }

    /// <summary>
    /// Walks a dot-separated path one segment at a time, so property names that contain dots cannot
    /// be reached. The starting element must be a JSON object, or TryGetProperty throws. For
    /// {"a":{"b":1}}, "a.b" yields 1, "a.x" returns false, and "a.b.c" returns false because b is
    /// not an object.
    /// </summary>
    public static bool TryGetNestedProperty(this JsonElement element, string path, out JsonElement value)
    {
        string[] parts = path.Split(".");

        while (true)
        {
            if (parts.Length == 1)
            {
                if (element.TryGetProperty(parts[0], out value))
                    return true;

                value = default;
                return false;
            }

            if (!element.TryGetProperty(parts[0], out element))
                break;

            // Stopping at a non-object keeps the next TryGetProperty from throwing on a number,
            // string or array.
            if (element.ValueKind != JsonValueKind.Object)
            {
                value = default;
                return false;
            }

            // Drops the segment just resolved, so the loop ends at the single-segment case.
            parts = parts.Skip(1).ToArray();
        }

        value = default;
        return false;
    }

    /// <summary>
    /// Returns whether type is a collection, the schema category of its element or of the type
    /// itself, and that element type. Traces: int[] gives (true, "number", int), List&lt;string&gt;
    /// gives (true, "string", string), ArrayList gives (true, "object", object), and string gives
    /// (false, "string", string).
    /// </summary>
    public static (bool isArray, string typeCategory, Type? elementType) AnalyzeTypeStructure(this Type type)
    {
        // Явный массив
        if (type.IsArray)
        {
            Type elementType = type.GetElementType() ?? typeof(object);
            return (true, elementType.GetTypeCategory(), elementType);
        }

        // Обобщенный тип (включая IEnumerable<T>)
        if (type.IsGenericType)
        {
            Type genericTypeDef = type.GetGenericTypeDefinition();

            // Прямой IEnumerable<T> или производные
            if (genericTypeDef == typeof(IEnumerable<>) ||
                type.GetInterfaces().Any(i => i.IsGenericType &&
                                              i.GetGenericTypeDefinition() == typeof(IEnumerable<>)))
            {
                // Uses the generic argument of the IEnumerable<> the type implements, so
                // Dictionary<K,V> gives KeyValuePair<K,V>.
                Type elementType = (genericTypeDef == typeof(IEnumerable<>) ? type : type.GetInterfaces().First(i => i.IsGenericType &&
                    i.GetGenericTypeDefinition() == typeof(IEnumerable<>))).GetGenericArguments().First();
                return (true, elementType.GetTypeCategory(), elementType);
            }
        }

        // Проверка на неявные IEnumerable
        if (typeof(IEnumerable).IsAssignableFrom(type) && type != typeof(string))
        {
            return (true, typeof(object).GetTypeCategory(), typeof(object));
        }

        // Не массив
        return (false, type.GetTypeCategory(), type);
    }

    /// <summary>
    /// Maps a CLR type to a schema category string. Primitives, decimal and non-string-converter
    /// enums give "number", bool gives "boolean", and DateTime gives "date". Other classes give
    /// "object", while other structs such as Guid or DateTimeOffset give "string".
    /// </summary>
    public static string GetTypeCategory(this Type type)
    {
        // Проверка на IEnumerable<T> для возможного массива
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
        {
            // A bare IEnumerable<T> counts as "object"; AnalyzeTypeStructure handles its element
            // separately.
            return "object";
        }

        // Перечисления
        if (type.IsEnum)
        {
            // Проверка JsonStringEnumConverter
            JsonConverterAttribute? converterAttr = type
                .GetCustomAttribute<JsonConverterAttribute>();

            // Only a converter attribute naming exactly JsonStringEnumConverter makes an enum
            // "string". Any other converter, or none, gives "number".
            return converterAttr?.ConverterType == typeof(JsonStringEnumConverter) ? "string" : "number";
        }

        // Простые типы
        if (type == typeof(string)) return "string";
        if (type == typeof(bool)) return "boolean";
        if (type == typeof(DateTime)) return "date";
        if (type.IsPrimitive || type == typeof(decimal) || type == typeof(double) || type == typeof(float))
            return "number";

        // Сложные объекты
        return type.IsClass ? "object" : "string";
    }
}
