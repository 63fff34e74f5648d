/*
 * Supports local testing of a connector by reading test-settings.json from the application base
 * directory. It answers requests for schemas, configuration values, queued action inputs and
 * connection data, scoped by the module, service type, data object URL and action URL given on the
 * command line. The constructor parses the settings into one JsonNode that every later lookup
 * reads and that UpdateServiceConfigurationValues rewrites to disk. Unless a connection is being
 * tested, the constructor also checks that the requested service is registered (exiting the
 * process if it is not) and caches a default key resolver. Types are found by reflection: the
 * action handler's IAction<,,> arguments give the input, success and failure types, and the
 * generic argument of a service definition gives its configuration type. Missing settings sections
 * are logged with a hint to run 'galmeza test init'.
 */
using PELNERIX.Hosting;
using PELNERIX.Hosting.Action;
using PELNERIX.Hosting.CacheWriter;
using PELNERIX.Hosting.SystemInterface;
using Json.Schema;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Client.AuthTypes.Enums;
using Galmeza.Connector.SDK.Client.ConnectivityApi.Models;
using Galmeza.Connector.SDK.Hosting;
using Galmeza.Connector.SDK.Hosting.Configuration;
using Galmeza.Connector.SDK.Metadata;
using Galmeza.Connector.SDK.Metadata.SchemaGeneration;
using Galmeza.Connector.SDK.Action;
using Galmeza.Connector.SDK.Test.Local.Client.Metadata;

namespace Galmeza.Connector.SDK.Test.Local
{
    /// <summary>
    /// Instance state is the parsed settings node plus a default key resolver computed once at
    /// construction, so a change to test-settings.json made by another process is not seen until a
    /// new instance is built.
    /// </summary>
    public class TestDataSource : ITestDataSource
    {
        /// <summary>
        /// A bare file name, combined with AppDomain.CurrentDomain.BaseDirectory both when reading
        /// and when writing, so the file used is the copy next to the running binaries.
        /// </summary>
        private const string TestSettingsFile = "test-settings.json";

        /// <summary>
        /// Shared by every Serialize call here, so written settings and returned value JSON are
        /// indented and enums appear as their names rather than numbers.
        /// </summary>
        private static JsonSerializerOptions DefaultSerializerOptions { get; } = new() { 
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() }
        };

        private readonly CommandLineOptions             _commandLineOptions;
        private readonly ConnectorDefinition            _connectorDefinition;
        private readonly IConnectorServiceProvider      _connectorServiceProvider;
        private readonly IActionObjectTracker           _dataObjectTracker;
        private readonly ISchemaBuilder                 _schemaBuilder;
        private readonly ILogger<TestDataSource>        _logger;

        /// <summary>
        /// Stays null when TestingConnection is set, or when no cache writer definition exists for
        /// the module; GetDataObjectKeys then adds no fallback key.
        /// </summary>
        private readonly DataObjectKey                  _defaultKeyResolver;
        /// <summary>
        /// Null when the file is missing or is not valid JSON; every lookup uses ?. chains, so a
        /// null root behaves like an absent section.
        /// </summary>
        private JsonNode                                _testSettingsNode;

        public TestDataSource(
            CommandLineOptions commandLineOptions,
            IConnectorServiceProvider connectorServiceProvider,
            IActionObjectTracker dataObjectTracker,
            ConnectorDefinition connectorDefinition,
            ISchemaBuilder schemaBuilder,
            ILogger<TestDataSource> logger
        )
        {
            _commandLineOptions = commandLineOptions;
            _connectorDefinition = connectorDefinition;
            _connectorServiceProvider = connectorServiceProvider;
            _dataObjectTracker = dataObjectTracker;
            _schemaBuilder = schemaBuilder;
            _logger = logger;

            // The read path is computed the same way as in WriteUpdatedTestSettingsFile, so
            // updates overwrite the file that was loaded.
            var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TestSettingsFile);

            if (File.Exists(filePath))
            {
                try
                {
                    // A parse failure is caught and only logged, so construction still completes
                    // with a null settings node rather than throwing.
                    _testSettingsNode = JsonNode.Parse(File.ReadAllText(filePath));
                }
                catch (System.Text.Json.JsonException)
                {
                    _logger.LogError($"File {filePath} is not valid JSON. Local development cannot run properly.");
                    _logger.LogError($"Correct the JSON or delete the file 'test-settings.json' from your project root and run 'galmeza test init' to regenerate the file.");
                }
            }
            else
            {
                _logger.LogError($"File {filePath} could not be found. Local development cannot run properly.");
                _logger.LogError($"Run 'galmeza test init' to generate file 'test-settings.json' that you can modify for local testing.");
            }

            // Connection testing skips both steps, because it needs no service definition; this
            // also leaves _defaultKeyResolver null.
            if (!_commandLineOptions.TestingConnection)
            {
                // Must run before GetDefaultKeyResolver, since it terminates the process when the
                // module has no definition of the requested service type.
                ValidateServiceDefinitionRegistrations();
                _defaultKeyResolver = GetDefaultKeyResolver();
            }
        }

        /// <summary>
        /// Returns the schema of the outcome type for the current action. For a handler whose
        /// action implements IAction&lt;TIn, TOk, TFail&gt;, Successful maps to TOk and Failed maps
        /// to TFail; any other status throws.
        /// </summary>
        public JsonSchema GetActionResponseSchema(ActionStatus outcomeStatus)
        {
            var actionInterface = GetIActionInterface();
            // Generic argument order is fixed: index 0 is the input (used by GetTestQueuedData), 1
            // the successful outcome and 2 the failed outcome.
            var outcomeInterfaceType = outcomeStatus switch
            {
                ActionStatus.Failed => actionInterface.GenericTypeArguments[2],
                ActionStatus.Successful => actionInterface.GenericTypeArguments[1],
                _ => null,
            };

            if (outcomeInterfaceType == null)
            {
                throw new Exception("Local development failed, the cast outcome is not the expected type.");
            }

            // Schema generation reports failure through the result object instead of throwing, so
            // the checks below turn it into a log entry followed by an exception.
            var result = _schemaBuilder.GenerateJsonSchema(outcomeInterfaceType);

            if (result.IsSuccessful)
            {
                return result.Schema;
            }

            // The circular-reference case is logged separately, without the builder's error
            // message.
            if (result.HasCircularReferences)
            {
                _logger.LogError("Circular references detected in the schema for the action type '{Type}'.", outcomeInterfaceType.FullName);
            }
            else
            {
                _logger.LogError(
                    "Error generating schema for the action type '{Type}'. {ErrorMessage}",
                    outcomeInterfaceType.FullName,
                    result.ErrorMessage
                );
            }

            throw new Exception("Local development failed, the schema could not be generated for the action response.");
        }

        /// <summary>
        /// Keys come from attributes on the data object type resolved for this module and URL. At
        /// most one key may be primary: two keys both marked IsPrimary give a count of 2 and throw.
        /// A type with no key attributes gets the cached default resolver as its only key, when one
        /// exists.
        /// </summary>
        public List<DataObjectKey> GetDataObjectKeys(string dataObjectUrl)
        {
            var dataType = _dataObjectTracker.GetDataObjectTypeForPath(_commandLineOptions.ModuleId, dataObjectUrl);
            if (dataType == null)
            {
                throw new Exception($"Local development failed, data object type could not be resolved for {dataObjectUrl} in module '{_commandLineOptions.ModuleId}'.");
            }

            // The list is added to below, which relies on this call returning a mutable List.
            var result = dataType.GetKeysFromAttributes();

            var count = result.Where(x => x.IsPrimary).Count();
            if (count > 1)
            {
                throw new Exception($"Data object of type {dataType.Name} can have at most one primary key.");
            }

            // The default is used only when the attributes gave no keys at all, never merged with
            // attribute-defined keys.
            if (!result.Any() && _defaultKeyResolver != null)
            {
                result.Add(_defaultKeyResolver);
            }

            return result;
        }

        /// <summary>
        /// Resolves the data object type the same way as GetDataObjectKeys and throws on the same
        /// unresolvable paths, but builds the schema through GetJsonSchemaObject rather than
        /// GenerateJsonSchema.
        /// </summary>
        public JsonSchema GetDataObjectSchema(string dataObjectUrl)
        {
            var dataType = _dataObjectTracker.GetDataObjectTypeForPath(_commandLineOptions.ModuleId, dataObjectUrl);
            if (dataType == null)
            {
                throw new Exception($"Local development failed, data object type could not be resolved for {dataObjectUrl} in module '{_commandLineOptions.ModuleId}'.");
            }

            return _schemaBuilder.GetJsonSchemaObject(dataType);
        }

        /// <summary>
        /// Serialises the registration configuration type's schema as compact JSON via the
        /// ToJsonString overloads.
        /// </summary>
        public string GetConnectorRegistrationSchema() => ToJsonString(GetConnectorRegistrationConfigType());
        /// <summary>
        /// Builds a default instance of the registration configuration type, fills it from
        /// testSettings.connectorRegistration, and returns it as indented JSON. If that section is
        /// missing, the default-constructed object is serialised as it stands.
        /// </summary>
        public string GetConnectorRegistrationValuesJson()
        {
            var type = GetConnectorRegistrationConfigType();
            // Activator.CreateInstance(Type) needs a parameterless constructor on the
            // configuration type and throws otherwise.
            var obj = Activator.CreateInstance(type);

            BindConnectorRegistration(obj);

            return JsonSerializer.Serialize(obj, DefaultSerializerOptions);
        }

        public string GetServiceConfigurationSchema() => ToJsonString(GetServiceConfigurationType());
        /// <summary>
        /// Replaces the actionProcessor or cacheWriter subtree under
        /// testSettings.{moduleId}.serviceConfiguration with the given document, then saves the
        /// file. Nothing is written when the serviceConfiguration section is absent.
        /// </summary>
        public void UpdateServiceConfigurationValues(JsonDocument document)
        {
            var serviceType = _commandLineOptions.ServiceType;
            var moduleId = _commandLineOptions.ModuleId;
            // The null-conditional chain also covers a null root, so a missing or invalid file
            // ends here with the logged error.
            var testSettings = _testSettingsNode?["testSettings"]?[moduleId]?["serviceConfiguration"];
            if (testSettings == null)
            {
                _logger.LogError("serviceConfiguration property could not be found for module '" + moduleId + "'. This means that local testing won't be able to properly execute your service.");
                _logger.LogError("Run 'galmeza test init' to generate configuration placeholders that you can modify for local testing.");
                return;
            }

            // A service type other than the two handled cases changes nothing, but the file is
            // still rewritten below.
            switch (serviceType)
            {
                case ServiceType.ActionProcessor:
                    testSettings["actionProcessor"] = JsonSerializer.Deserialize<JsonNode>(document);
                    break;
                case ServiceType.CacheWriter:
                    testSettings["cacheWriter"] = JsonSerializer.Deserialize<JsonNode>(document);
                    break;
            }

            // Serialises the whole in-memory node, so any other changes to _testSettingsNode are
            // persisted as well.
            WriteUpdatedTestSettingsFile();
        }

        /// <summary>
        /// Saves the settings to the base directory and, when the program runs from under a bin
        /// folder, also to the project folder that contains bin. The project copy is only
        /// overwritten if it already exists there.
        /// </summary>
        private void WriteUpdatedTestSettingsFile()
        {
            // The same file the settings were read from, in the application base directory.
            var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TestSettingsFile);
            // The first write happens unconditionally, before the bin folder search.
            File.WriteAllText(filePath, JsonSerializer.Serialize(_testSettingsNode, DefaultSerializerOptions));

            // Walks upward from the base directory. With a base directory such as
            // project/bin/Debug/net8.0, it reaches project/bin and targets
            // project/test-settings.json.
            var directory = Directory.GetParent(filePath);
            while (directory != null)
            {
                // Only the nearest ancestor named "bin" is considered; both branches inside break,
                // so higher bin folders are never examined.
                if (directory?.Name == "bin")
                {
                    var projectLocation = Path.Combine(directory.Parent.FullName, TestSettingsFile);
                    // Missing project copies are not created, only existing ones are refreshed.
                    if (!File.Exists(projectLocation))
                    {
                        break;
                    }

                    File.WriteAllText(projectLocation, JsonSerializer.Serialize(_testSettingsNode, DefaultSerializerOptions));

                    break;
                }

                directory = directory.Parent;
            }
        }

        /// <summary>
        /// Builds the configuration object for the current service type, fills it from test
        /// settings, warns about disabled or missing entries, and returns indented JSON.
        /// </summary>
        public string GetServiceConfigurationValuesJson()
        {
            var type = GetServiceConfigurationType();
            var obj = Activator.CreateInstance(type);

            BindServiceConfig(_commandLineOptions.ModuleId, _commandLineOptions.ServiceType, obj);

            return JsonSerializer.Serialize(obj, DefaultSerializerOptions);
        }

        /// <summary>
        /// Name resolution depends on the service definition chosen by ServiceType, so an
        /// unsupported type throws from GetModuleServiceDefinition.
        /// </summary>
        public string GetServiceName()
        {
            return GetModuleServiceDefinition().GetServiceName(_connectorDefinition);
        }

        /// <summary>
        /// Lazy iterator: nothing below runs, and no error is logged, until the caller enumerates
        /// the result. Inputs are read from
        /// testSettings.{moduleId}.data.{dataObjectUrl}.{actionUrl} and validated against the
        /// schema of the input type. Only inputs that pass validation are yielded.
        /// </summary>
        private IEnumerable<JsonNode> GenerateActionInputs(Type inputType)
        {
            var schemaResult = _schemaBuilder.GenerateJsonSchema(inputType);
            if (!schemaResult.IsSuccessful)
            {
                if (schemaResult.HasCircularReferences)
                {
                    _logger.LogError("Circular references detected in the schema for the action type '{Type}'.", inputType.FullName);
                }
                else
                {
                    _logger.LogError(
                        "Error generating schema for the action type '{Type}'. {ErrorMessage}",
                        inputType.FullName,
                        schemaResult.ErrorMessage
                    );
                }

                _logger.LogError("Local development failed, the schema could not be generated for the action input.");
                // yield break ends the sequence empty, so a schema failure produces zero queued
                // actions rather than an exception.
                yield break;
            }

            var objectActionInput = _testSettingsNode?["testSettings"]?[_commandLineOptions.ModuleId]?["data"]?[_commandLineOptions.DataObjectUrl]?[_commandLineOptions.ActionUrl];
            if (objectActionInput == null)
            {
                _logger.LogError("No action input found in '{TestSettingsFilename}' for path '{TestingResourcePath}'.", TestSettingsFile, _commandLineOptions.ResolveTestingResourcePath());
                _logger.LogError("Re-run 'galmeza test init' to generate object placeholders that you can modify for local testing.");
                yield break;
            }

            // A single object is accepted and treated as a one-element list; arrays are used as
            // they are.
            if (objectActionInput.GetValueKind() == JsonValueKind.Object)
            {
                _logger.LogInformation("Action input in shape of object, converting to list for processing.");
            }

            // The object is cloned through a text round trip before being added to the new
            // JsonArray, because a JsonNode that already has a parent cannot be added to another
            // container. Strings, numbers and other value kinds map to null.
            var actionInputs = objectActionInput.GetValueKind() switch
            {
                JsonValueKind.Object => new JsonArray { JsonNode.Parse(objectActionInput.ToJsonString()) },
                JsonValueKind.Array => objectActionInput.AsArray(),
                _ => null
            };

            if (actionInputs == null)
            {
                _logger.LogError(
                    "The action input at '{TestResourcePath}' is not in the correct format. Input must be a list or an object of {InputType}.",
                    _commandLineOptions.ResolveTestingResourcePath(),
                    inputType.FullName
                );
                yield break;
            }

            var schema = schemaResult.Schema;

            // Each element is validated on its own, so invalid entries are skipped while valid
            // ones in the same list are still yielded in order.
            for (var i = 0; i < actionInputs.Count; i++)
            {
                // List output flattens nested results into Details, which the loop below walks to
                // log each error with its location.
                var evaluation = schema.Evaluate(actionInputs[i], new EvaluationOptions { OutputFormat = OutputFormat.List });
                if (evaluation.IsValid)
                {
                    yield return actionInputs[i];
                    continue;
                }

                _logger.LogError(
                    "Skipping processing of action input at '{TestResourcePath}[{index}]' due to failed schema validation, see errors below.",
                    _commandLineOptions.ResolveTestingResourcePath(),
                    i
                );

                // Details with no errors are skipped. Each error is logged as its keyword (Key)
                // and message (Value).
                foreach (var detail in evaluation.Details)
                {
                    if (detail.Errors == null || !detail.Errors.Any())
                    {
                        continue;
                    }

                    foreach (var error in detail.Errors)
                    {
                        // An empty evaluation path means the root of the input, printed as "/".
                        if (detail.EvaluationPath.Count == 0)
                        {
                            _logger.LogError("Path: {Path}, Reason: {Reason}, Error: {Error}", "/", error.Key, error.Value);
                        }
                        else
                        {
                            _logger.LogError("Path: {Path}, Reason: {Reason}, Error: {Error}", detail.EvaluationPath.ToString(), error.Key, error.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies values from testSettings.connectorRegistration into the given object; when the
        /// section is missing, the object is left untouched.
        /// </summary>
        private void BindConnectorRegistration(object registrationObject)
        {
            var testSettings = _testSettingsNode?["testSettings"]?["connectorRegistration"];
            if (testSettings == null)
            {
                _logger.LogError("No 'connectorRegistration' property was found in the test-settings.json file. ");
                _logger.LogError("Run 'galmeza test init' to generate configuration placeholders that you can modify for local testing.");
                return;
            }

            Extensions.PopulateObject(testSettings, registrationObject);
        }

        /// <summary>
        /// Fills the service configuration object from the actionProcessor or cacheWriter node
        /// under the module's serviceConfiguration, then validates it. Any missing level logs an
        /// error and leaves the object as constructed.
        /// </summary>
        private void BindServiceConfig(string moduleId, ServiceType serviceType, object serviceObject)
        {
            var testSettings = _testSettingsNode?["testSettings"]?[moduleId]?["serviceConfiguration"];
            if (testSettings == null)
            {
                _logger.LogError("serviceConfiguration property could not be found for module '" + moduleId + "'. This means that local testing won't be able to properly execute your service.");
                _logger.LogError("Run 'galmeza test init' to generate configuration placeholders that you can modify for local testing.");
                return;
            }

            // Only ActionProcessor and CacheWriter are handled; any other service type binds
            // nothing and logs nothing here.
            if (serviceType == ServiceType.ActionProcessor)
            {
                var serviceNode = testSettings["actionProcessor"];
                if (serviceNode == null)
                {
                    _logger.LogError("No properties for 'serviceConfiguration:actionProcessor' were found in the test-settings.json file. This most likely means your action processor will not execute.");
                    _logger.LogError("Run 'galmeza test init' to generate configuration placeholders that you can modify for local testing.");
                    return;
                }

                Extensions.PopulateObject(serviceNode, serviceObject);

                // Action processor entries are checked through their ProcessQueuedEvent flag; the
                // cache writer branch below uses UploadObject instead.
                ValidateConfigurationObject<IActionHandlerConfig>(serviceObject, serviceNode, nameof(IActionHandlerConfig.ProcessQueuedEvent));
                return;
            }

            if (serviceType == ServiceType.CacheWriter)
            {
                var serviceNode = testSettings["cacheWriter"];
                if (serviceNode == null)
                {
                    _logger.LogError("No properties for 'serviceConfiguration:cacheWriter' were found in the test-settings.json file. This most likely means your data readers will not execute.");
                    _logger.LogError("Run 'galmeza test init' to generate configuration placeholders that you can modify for local testing.");
                    return;
                }

                Extensions.PopulateObject(serviceNode, serviceObject);

                ValidateConfigurationObject<ICacheWriterObjectConfig>(serviceObject, serviceNode, nameof(ICacheWriterObjectConfig.UploadObject));
            }
        }

        /// <summary>
        /// Examines each property of the configuration object whose type can be assigned to
        /// TConfig. A property absent from the JSON gets a warning and is skipped. Otherwise the
        /// named boolean property on its value is read by reflection, and a warning is logged
        /// unless that value is exactly true.
        /// </summary>
        private void ValidateConfigurationObject<TConfig>(object serviceConfigObject, JsonNode serviceNode, string booleanPropertyName)
        {
            // IsAssignableFrom matches properties typed as TConfig itself or as any type
            // implementing or deriving from it.
            var propertiesToValidate = serviceConfigObject.GetType().GetProperties().Where(x => typeof(TConfig).IsAssignableFrom(x.PropertyType)).ToList();
            foreach (var prop in propertiesToValidate)
            {
                // The JSON name comes from JsonPropertyName when present, so a property Foo
                // declared with [JsonPropertyName("foo")] is looked up as "foo".
                var propName = prop.GetCustomAttribute<System.Text.Json.Serialization.JsonPropertyNameAttribute>()?.Name ?? prop.Name;
                if (serviceNode[propName] == null)
                {
                    _logger.LogWarning("configuration property missing " + prop.Name);
                    _logger.LogWarning("Run 'galmeza test init' to generate an initial property configuration that you can modify for local testing.");
                    continue;
                }

                var propValue = prop.GetValue(serviceConfigObject);
                // A null property value, a missing flag property, a non-bool flag and false all
                // fail this check; only a boolean true passes.
                if ((propValue?.GetType().GetProperty(booleanPropertyName)?.GetValue(propValue) as bool?) != true)
                {
                    _logger.LogWarning($"configuration property {prop.Name} has it's {booleanPropertyName} is set to false. Processing will skip these service. ");
                    _logger.LogWarning($"If this is in error, update the test-settings to enable the configuration. ");
                }
            }
        }

        /// <summary>
        /// Single throws if the registration type implements IConnectorRegistration&lt;&gt; more
        /// than once or not at all. The first generic argument is the configuration type used for
        /// both schema and values.
        /// </summary>
        private Type GetConnectorRegistrationConfigType() => GetConnectorRegistrationType()
                .GetInterfaces()
                .Single(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConnectorRegistration<>)).GetGenericArguments()[0];

        /// <summary>
        /// Scans only the entry assembly. With several matching classes, FirstOrDefault takes
        /// whichever GetTypes lists first.
        /// </summary>
        private static Type GetConnectorRegistrationType()
        {
            // The BaseType check excludes types with no base type, such as interfaces, while the
            // other two conditions exclude abstract and interface types.
            var regType = Assembly.GetEntryAssembly().GetTypes()
                .FirstOrDefault(t =>
                    !t.IsAbstract &&
                    !t.IsInterface &&
                    t.BaseType != null &&
                    t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConnectorRegistration<>)));

            if (regType == null)
            {
                throw new Exception("Test data could not be loaded. Couldn't find an implementation of IConnectorRegistration<>");
            }

            return regType;
        }

        /// <summary>
        /// Resolves the handler type for the current module, data object URL and action URL. It
        /// follows the handler's IActionHandler&lt;T&gt; to the action type T, and returns that
        /// type's closed IAction&lt;,,&gt; interface. Each missing step throws.
        /// </summary>
        private Type GetIActionInterface()
        {
            var actionHandlerType = _dataObjectTracker.GetActionHandlerTypeForPath(
                _commandLineOptions.ModuleId,
                _commandLineOptions.DataObjectUrl,
                _commandLineOptions.ActionUrl
            );

            if (actionHandlerType == null)
            {
                throw new Exception(
                    $"Unable to resolve an IAction<> type for the module '{_commandLineOptions.ModuleId}' and the data object url '{_commandLineOptions.DataObjectUrl}' and its action url '{_commandLineOptions.ActionUrl}'"
                );
            }

            // SingleOrDefault also throws if a handler implements IActionHandler<> more than once,
            // not only when it implements it zero times.
            var actionHandlerInterface = actionHandlerType.GetInterfaces().SingleOrDefault(i =>
                i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IActionHandler<>)
            );

            if (actionHandlerInterface == null)
            {
                throw new Exception("Action Handler for path does not implement. IActionHandler<>");
            }

            // The handler interface has one generic argument, the action type, whose own
            // interfaces are searched next.
            var actionType = actionHandlerInterface.GenericTypeArguments.First();

            var actionInterface = actionType.GetInterfaces().SingleOrDefault(i =>
                i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IAction<,,>)
            );

            if (actionInterface == null)
            {
                throw new Exception("Action Handler's generic type does not implement. IAction<>");
            }

            return actionInterface;
        }

        /// <summary>
        /// Picks the action processor or cache writer definition for the module according to the
        /// command-line service type. The result can still be null when the module has no
        /// definition of that kind.
        /// </summary>
        private IConnectorServiceDefinition GetModuleServiceDefinition()
        {
            var (cacheWriterService, actionProcessor) = GetModuleServices();

            return _commandLineOptions.ServiceType switch
            {
                ServiceType.ActionProcessor => actionProcessor,
                ServiceType.CacheWriter => cacheWriterService,
                _ => throw new Exception($"Could not find a service definition for module id '{_commandLineOptions.ModuleId}' for the service type '{_commandLineOptions.ServiceType}'."),
            };
        }

        /// <summary>
        /// Classifies each module definition by the generic service interface it implements. When
        /// several definitions share a kind, the last one wins.
        /// </summary>
        private (IConnectorServiceDefinition cacheWriterService, IConnectorServiceDefinition actionProcessor) GetModuleServices()
        {

            IConnectorServiceDefinition actionProcessorDefinition = null;
            IConnectorServiceDefinition cacheWriterDefinition = null;

            var serviceDefinitions = _connectorServiceProvider.GetDefinitionsByModule(_commandLineOptions.ModuleId);
            foreach (var serviceDefinition in serviceDefinitions)
            {
                var serviceType = serviceDefinition.GetType();
                // The action handler check comes first and continues, so a definition implementing
                // both interfaces counts only as an action processor.
                if (serviceType.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IActionHandlerServiceDefinition<>)))
                {
                    actionProcessorDefinition = serviceDefinition;
                    continue;
                }

                if (serviceType.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICacheWriterServiceDefinition<>)))
                {
                    cacheWriterDefinition = serviceDefinition;
                }
            }

            // The tuple order is cache writer first, matching the deconstruction in
            // GetModuleServiceDefinition.
            return (cacheWriterDefinition, actionProcessorDefinition);
        }

        /// <summary>
        /// The configuration type is the generic argument of the service definition interface, for
        /// example TConfig in IActionHandlerServiceDefinition&lt;TConfig&gt;. A null definition
        /// fails at GetType before any check.
        /// </summary>
        private Type GetServiceConfigurationType()
        {
            var serviceType = GetModuleServiceDefinition().GetType();
            if (serviceType.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IActionHandlerServiceDefinition<>)))
            {
                return serviceType.GetInterfaces()
                    .Single(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IActionHandlerServiceDefinition<>))
                    .GetGenericArguments()
                    .First();
            }

            if (serviceType.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICacheWriterServiceDefinition<>)))
            {
                return serviceType.GetInterfaces()
                    .Single(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICacheWriterServiceDefinition<>))
                    .GetGenericArguments()
                    .First();
            }

            throw new Exception($"Could not resolve the proper service configuration type for module '{_commandLineOptions.ModuleId}' and service type '{_commandLineOptions.ServiceType}'");
        }

        /// <summary>
        /// Finds the module's cache writer definition and invokes the generic overload with that
        /// definition's generic argument as T. The result is null when the module has no cache
        /// writer definition.
        /// </summary>
        private DataObjectKey GetDefaultKeyResolver()
        {

            var cacheWriterService = GetModuleServices().cacheWriterService;
            if (cacheWriterService == null)
            {
                _logger.LogWarning("No cache writer service could be resolved, so no default key resolver will be found");
                return null;
            }

            // Single throws if the definition implements ICacheWriterServiceDefinition<> more than
            // once.
            var objectType = cacheWriterService.GetType().GetInterfaces()
                .Single(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICacheWriterServiceDefinition<>))
                .GetGenericArguments()
                .First();

            // GetMethod(string) only searches public members, so it finds the public generic
            // overload and not this private one.
            var method = GetType().GetMethod(nameof(GetDefaultKeyResolver));
            var generic = method.MakeGenericMethod(objectType);
            // Invoke takes the argument array; the as cast turns a non-DataObjectKey result into
            // null.
            return generic.Invoke(this, [cacheWriterService]) as DataObjectKey;
        }

        /// <summary>
        /// Lets the definition configure a test factory and then reads the default key resolver the
        /// factory recorded. Exceptions from configuration are logged, not rethrown, and whatever
        /// was recorded before the failure, possibly null, is returned.
        /// </summary>
        public DataObjectKey GetDefaultKeyResolver<T>(ICacheWriterServiceDefinition<T> definition) where T : class
        {

            // A fresh factory per call keeps resolvers from separate calls apart.
            var tempChangeDetectorFactory = new ChangeDetectorFactoryForTest();

            try
            {
                definition.ConfigureChangeDetectorProvider(tempChangeDetectorFactory, _connectorDefinition);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error received in local testing determining the default cache resolver for the current services.");
            }

            return tempChangeDetectorFactory.DefaultKeyResolver;
        }

        /// <summary>
        /// Classifies a definition with the same interface tests as GetModuleServices, checking the
        /// action handler first.
        /// </summary>
        private ServiceType GetServiceType(IConnectorServiceDefinition serviceDefinition)
        {
            var serviceType = serviceDefinition.GetType();
            if (serviceType.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IActionHandlerServiceDefinition<>)))
            {
                return ServiceType.ActionProcessor;
            }

            if (serviceType.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICacheWriterServiceDefinition<>)))
            {
                return ServiceType.CacheWriter;
            }

            // Definitions of neither kind yield the enum's default value, which
            // ValidateServiceDefinitionRegistrations compares like any other value.
            return default;
        }

        /// <summary>
        /// Builds one page of queued actions from the validated test inputs for the current action.
        /// </summary>
        public QueuedActions GetTestQueuedData()
        {
            var actionInterface = GetIActionInterface();
            // Argument 0 of IAction<,,> is the input type; the response types sit at 1 and 2.
            var inputType = actionInterface.GenericTypeArguments[0];

            // The iterator runs during the foreach below, so its validation errors are logged
            // while the list is built.
            var result = GenerateActionInputs(inputType);
            var actions = new List<QueuedAction>();

            foreach (var action in result)
            {
                actions.Add(new QueuedAction
                {
                    Id = Guid.NewGuid(),
                    DataObjectCode = _commandLineOptions.DataObjectUrl,
                    ActionCode = _commandLineOptions.ActionUrl,
                    Data = JsonSerializer.Deserialize<JsonDocument>(action)
                });
            }

            // Fixed paging values present all generated actions as a single page starting at
            // offset 0, with Next null meaning no further page.
            return new QueuedActions
            {
                Data = actions,
                Limit = 20,
                Next = null,
                Offset = 0
            };
        }

        /// <summary>
        /// Passes the path's partner system, interface code and version as connector URL, module
        /// URL and module version.
        /// </summary>
        public bool LookupActionHandlerPath(DataObjectPath path)
        {
            return LookupActionHandlerPath(path.PartnerSystemCode, path.SystemInterfaceCode, path.SystemInterfaceVersion, path.DataObjectCode);
        }

        /// <summary>
        /// Returns true when the connector URL matches the definition's UrlPart and a module
        /// matches both URL and version; mismatches are logged and return false.
        /// </summary>
        public bool LookupActionHandlerPath(string connectorUrl, string moduleUrl, int moduleVersion, string dataObjectUrl)
        {
            if (_connectorDefinition.UrlPart != connectorUrl)
            {
                _logger.LogError($"Error resolving the connector URL. Expected: '{_connectorDefinition.UrlPart}' Received: {connectorUrl}");
                return false;
            }

            // URL and version must both match, so the same module URL with another version is
            // rejected.
            var module = _connectorDefinition.Modules.FirstOrDefault(x => x.Version == moduleVersion && x.UrlPart == moduleUrl);
            if (module == default)
            {
                _logger.LogError($"Error resolving the module for your connector. Module URL: '{moduleUrl}' Module Version: {moduleVersion}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the connection entry whose definitionKey equals testSettings.activeConnection,
        /// or null when either section is missing or no entry matches.
        /// </summary>
        private JsonNode GetConnectionNode()
        {
            var defaultConnection = _testSettingsNode?["testSettings"]?["activeConnection"];
            if (defaultConnection == null)
            {
                return null;
            }

            var connectionSettings = _testSettingsNode?["testSettings"]?["connections"];
            if (connectionSettings == null)
            {
                return null;
            }

            // Values are compared as strings, so a numeric key also matches its text form. AsArray
            // throws if connections is not a JSON array.
            return connectionSettings.AsArray().FirstOrDefault(x => Convert.ToString(x["definitionKey"]) == defaultConnection.ToString());
        }

        /// <summary>
        /// Null means no active connection or no type on it. A type string that does not name a
        /// ConnectionDefinitionType member makes Enum.Parse throw.
        /// </summary>
        public ConnectionDefinitionType? GetConnectionType()
        {
            var connection = GetConnectionNode();
            if (connection == null)
            {
                return null;
            }

            var connectionDefinitionTypeToken = connection["type"];
            if (connectionDefinitionTypeToken == null)
            {
                return null;
            }

            return Enum.Parse<ConnectionDefinitionType>(connectionDefinitionTypeToken.ToString());
        }

        /// <summary>
        /// Needs configuration and definitionKey on the active connection and returns null if
        /// either is missing. The configuration is re-parsed into a standalone JsonDocument.
        /// </summary>
        public ConnectionContainer GetConnectionDefinitionsValuesJson()
        {
            var connection = GetConnectionNode();
            if (connection == null)
            {
                return null;
            }

            var configuration = connection["configuration"];
            if (configuration == null)
            {
                return null;
            }

            var definitionKey = connection["definitionKey"];
            if (definitionKey == null)
            {
                return null;
            }

            return new ConnectionContainer
            {
                DefinitionKey = definitionKey.ToString(),
                Configuration = JsonDocument.Parse(configuration.ToString())
            };
        }

        /// <summary>
        /// Generates the type's schema as a JsonDocument, then converts it to text with the
        /// overload below.
        /// </summary>
        private string ToJsonString(Type objectType) => ToJsonString(_schemaBuilder.GetJsonSchema(objectType));
        /// <summary>
        /// Writes the document without indentation into memory and decodes the UTF-8 bytes into a
        /// string.
        /// </summary>
        private static string ToJsonString(JsonDocument jdoc)
        {
            using var instance = new MemoryStream();
            using var writer = new Utf8JsonWriter(instance, new JsonWriterOptions { Indented = false });

            jdoc.WriteTo(writer);
            // Flush must come before ToArray, or buffered bytes in the writer could be missing
            // from the result.
            writer.Flush();

            return Encoding.UTF8.GetString(instance.ToArray());
        }

        /// <summary>
        /// Checks that the module has at least one definition of the requested service type. If
        /// not, it logs every registered definition as guidance and ends the process with exit code
        /// 1.
        /// </summary>
        private void ValidateServiceDefinitionRegistrations()
        {
            // Each definition is classified with GetServiceType and compared with the command-line
            // service type.
            var success = _connectorServiceProvider.GetDefinitionsByModule(_commandLineOptions.ModuleId).Any(a => GetServiceType(a) == _commandLineOptions.ServiceType);
            if (!success)
            {
                _logger.LogError("No service definition could be found for module '{ModuleId}' with service type '{ServiceType}'.", _commandLineOptions.ModuleId, _commandLineOptions.ServiceType);

                if (_connectorServiceProvider.GetDefinitions().Any())
                {
                    _logger.LogInformation("Available service definitions registered:");

                    foreach (var definition in _connectorServiceProvider.GetDefinitions())
                    {
                        _logger.LogInformation("Module: {ModuleId} Service: {ServiceName} Type: {ServiceType}", definition.ModuleId, definition.GetServiceName(_connectorDefinition), GetServiceType(definition));
                    }
                }
                else
                {
                    _logger.LogInformation("No service definitions are registered.");
                }

                _logger.LogError("Shutting down Connector.");
                // Environment.Exit stops the process here, inside the constructor, so no caller
                // sees a half-built instance.
                Environment.Exit(1);
            }
        }
    }
}
