/*
 * Builds the connector's metadata from an extraction report. Connector-level fields come from the
 * injected definition. The rest is the registration config schema and, per module, its services,
 * data objects, keys and actions, each JSON schema produced by the injected schema builder.
 * TryCreateMetadata drives everything. The helper iterators are lazy, and the ToArray calls inside
 * the object initializers force them to run before the result flag is read. Problems are logged
 * and recorded in the shared FoundErrors flag rather than thrown, so a call still yields a partial
 * metadata object and reports failure through its return value.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using PELNERIX.Hosting.Action;
using PELNERIX.Hosting.CacheWriter;
using Json.More;
using Json.Schema;
using Microsoft.Extensions.Logging;
using Galmeza.Connector.SDK.Action;
using Galmeza.Connector.SDK.CacheWriter;
using Galmeza.Connector.SDK.Hosting;
using Galmeza.Connector.SDK.Hosting.Configuration;
using Galmeza.Connector.SDK.Metadata.Actions;
using Galmeza.Connector.SDK.Metadata.Connections;
using Galmeza.Connector.SDK.Metadata.DataObjects;
using Galmeza.Connector.SDK.Metadata.SchemaGeneration;
using Galmeza.Connector.SDK.Metadata.Services;
using static Galmeza.Connector.SDK.Metadata.TypeExtensions;
namespace Galmeza.Connector.SDK.Metadata;

public class MetadataCreator
{
    /// <summary>
    /// Upper bound on the length of module, data object, key and action URL parts; a length of 51
    /// is flagged as an error, while exactly 50 passes.
    /// </summary>
    private const int MaxKeyLength = 50;

    private readonly ILogger<MetadataCreator> _logger;
    private readonly ConnectorDefinition _connectorDefinition;
    private readonly ISchemaBuilder _schemaBuilder;

    /// <summary>
    /// Shared error flag written by every helper; it is only ever set to true, so once a problem is
    /// found every later TryCreateMetadata call on the same instance also returns false.
    /// </summary>
    private bool FoundErrors { get; set; }

    public MetadataCreator(ILogger<MetadataCreator> logger,
        ConnectorDefinition connectorDefinition,
        ISchemaBuilder schemaBuilder)
    {
        _logger = logger;
        _connectorDefinition = connectorDefinition;
        _schemaBuilder = schemaBuilder;
    }

    /// <summary>
    /// Attempts to create metadata from the extraction report
    /// </summary>
    /// <param name="extractionReport">Input from the <see cref="ConnectorSetupRunner"/> and <see cref="ConnectorSetupExtractor"/></param>
    /// <param name="metadata">Result on success</param>
    /// <returns><c>true</c> on success</returns>
    public bool TryCreateMetadata(ExtractionReport extractionReport,
        out ConnectorMetadata metadata)
    {
        // Everything is built inside one initializer; Modules is materialized with ToArray so the
        // lazy helper iterators run, and set FoundErrors, before the flag is read below.
        metadata = new ConnectorMetadata()
        {
            // Setup information for the connector
            Name = _connectorDefinition.Name,
            Key = _connectorDefinition.UrlPart,
            Description = _connectorDefinition.Description,

            // Connection information for the connector
            ConnectionDefinitions = extractionReport.ConnectionDefinitions.ToArray(),

            // Connector registration schema
            ConfigSchema = GetConnectorRegistrationSchema(extractionReport),

            // Modules
            Modules = GetModuleDefinitions(extractionReport)
                .ToArray()
        };

        // Returns false if any step logged an error, even though metadata is still assigned and
        // may lack services, data objects or actions that failed.
        return !FoundErrors;
    }

    /// <summary>
    /// Produces the registration configuration schema; every failure path logs, sets FoundErrors
    /// and returns an empty JSON object instead, so the caller always gets a document.
    /// </summary>
    private JsonDocument GetConnectorRegistrationSchema(ExtractionReport extractionReport)
    {
        try
        {
            // GetProperties with no arguments lists public instance properties; a type with none
            // gets an empty object schema without invoking the schema builder.
            if (!extractionReport.RegistrationConfigurationType.GetProperties().Any())
            {
                return JsonDocument.Parse("{}");
            }
            var schemaResult = _schemaBuilder.GenerateJsonSchema(extractionReport.RegistrationConfigurationType);
            // A default result, an unsuccessful one or one without a schema all count as failure;
            // circular references get their own message naming the type instead of the builder's
            // error text.
            if (schemaResult is default(SchemaGenerationResult) ||
                !schemaResult.IsSuccessful ||
                schemaResult.Schema == null)
            {
                if (schemaResult.HasCircularReferences)
                {
                    _logger.LogError("Circular references found in connector registration configuration type {ConnectorRegistrationConfigurationType}.",
                        extractionReport.RegistrationConfigurationType);
                }
                else
                {
                    _logger.LogError("Error creating Connector registration schema: {ErrorMessage}",
                        schemaResult.ErrorMessage);
                }

                FoundErrors = true;
                return JsonDocument.Parse("{}");
            }
            return schemaResult.Schema.ToJsonDocument();
        }
        catch (Exception ex)
        {
            // Any exception from reflection or schema generation is reduced to a logged message,
            // so metadata creation carries on with the remaining modules.
            _logger.LogError("Error creating Connector registration schema: {Message}",
                ex.Message);
            FoundErrors = true;
            return JsonDocument.Parse("{}");
        }
    }
    /// <summary>
    /// Builds one ModuleMetadata per configured module, pairing each with the services, readers and
    /// action handlers whose ModuleId matches its Id.
    /// </summary>
    private IEnumerable<ModuleMetadata> GetModuleDefinitions(ExtractionReport extractionReport)
    {
        var modules = new List<ModuleMetadata>();
        foreach (var module in _connectorDefinition.Modules)
        {
            // An overlong key is logged and flagged, but the module is still added, so every
            // configured module appears in the output.
            if (module.Key.Length > MaxKeyLength)
            {
                FoundErrors = true;
                _logger.LogError(
                    "Module key (UrlPart) '{ModuleKey}' on module '{ModuleId}' is too long. Max length is {MaxLength}. You can shorten the length of the key (UrlPart) in the settings.json file.",
                    module.Key, module.Id, MaxKeyLength);
            }
            // Data objects are first derived from this module's readers and handlers by
            // GetDataObjectDefinitions, then turned into metadata; both steps stay lazy until
            // ToArray runs them.
            var moduleMetadata = new ModuleMetadata()
            {
                Name = module.Name,
                Key = module.UrlPart,
                Description = module.Description,
                Version = module.Version,

                // Services
                Services = GetServiceMetadata(
                        extractionReport.ServiceDefinitions
                        .Where(w => w.ModuleId == module.Id))
                    .ToArray(),

                // Data objects
                DataObjects = GetDataObjectMetadata(
                        GetDataObjectDefinitions(
                            extractionReport.DataReaderDefinitions.Where(w => w.ModuleId == module.Id),
                            extractionReport.ActionHandlerDefinitions.Where(w => w.ModuleId == module.Id)),
                        extractionReport)
                    .ToArray()
            };

            modules.Add(moduleMetadata);
        }
        return modules;
    }

    /// <summary>
    /// Lazily yields metadata for each service whose configuration type produced a schema; a
    /// service whose schema fails is logged, flagged and omitted rather than emitted with an empty
    /// schema.
    /// </summary>
    private IEnumerable<ServiceMetadata> GetServiceMetadata(
        IEnumerable<ServiceDefinition> serviceDefinitions)
    {
        foreach (var service in serviceDefinitions)
        {
            var configurationSchemaResult = _schemaBuilder.GenerateJsonSchema(service.ConfigurationType);
            // Same failure handling as the registration schema, but per service, with the
            // service's name included in the error.
            if (!configurationSchemaResult.IsSuccessful || configurationSchemaResult.Schema == null)
            {
                if (configurationSchemaResult.HasCircularReferences)
                {
                    _logger.LogError("Circular references found in service configuration type {ServiceConfigurationType}.",
                        service.ConfigurationType);
                }
                else
                {
                    _logger.LogError("Error creating service configuration schema for service {ServiceName}: {ErrorMessage}",
                        service.Name, configurationSchemaResult.ErrorMessage);
                }

                FoundErrors = true;
            }
            else
            {
                yield return new ServiceMetadata()
                {
                    Name = service.Name,
                    Type = service.Type,
                    ConfigSchema = configurationSchemaResult.Schema.ToJsonDocument()
                };
            }

        }
    }

    /// <summary>
    /// Lazily turns each data object definition into metadata, including its keys and actions; a
    /// schema failure skips the object, while an overlong key or missing description is only
    /// reported.
    /// </summary>
    private IEnumerable<DataObjectMetadata> GetDataObjectMetadata(
        IEnumerable<DataObjectDefinition> dataObjectDefinitions,
        ExtractionReport extractionReport)
    {
        foreach (var dataObjectDefinition in dataObjectDefinitions)
        {
            // The schema is generated first because the object's title and description are read
            // from it below.
            var schemaResult = _schemaBuilder.GenerateJsonSchema(dataObjectDefinition.Type);
            if (!schemaResult.IsSuccessful || schemaResult.Schema == null)
            {
                if (schemaResult.HasCircularReferences)
                {
                    _logger.LogError("Circular references found in data object type {DataObjectType}.",
                        dataObjectDefinition.Type);
                }
                else
                {
                    _logger.LogError("Error creating data object schema for data object {DataObjectKey}: {ErrorMessage}",
                        dataObjectDefinition.Key, schemaResult.ErrorMessage);
                }

                FoundErrors = true;
                continue;
            }

            // Unlike a schema failure, an overlong key flags an error but the object is still
            // yielded.
            if (dataObjectDefinition.Key.Length > MaxKeyLength)
            {
                FoundErrors = true;
                _logger.LogError(
                    "Data object key (UrlPart) '{DataObjectKey}' on module '{ModuleId}' is too long. Max length is {MaxLength}. You can override this by using the [UrlPart()] attribute on the class {DataObjectType}.",
                    dataObjectDefinition.Key, dataObjectDefinition.ModuleId, MaxKeyLength, dataObjectDefinition.Type.Name);
            }

            // The description comes from the generated schema; if it is absent, only a warning is
            // logged and an empty string is used.
            var description = schemaResult.Schema.GetDescription() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(description))
            {
                _logger.LogWarning(
                    "No description found for data object {DataObjectKey} on module {ModuleId}. A description attribute can be added to the class {DataObjectType} to provide a description.",
                    dataObjectDefinition.Key, dataObjectDefinition.ModuleId, dataObjectDefinition.Type.Name);
            }


            // Name prefers the schema title, falling back to the spaced type name with the
            // DataObject argument. Key definitions and default resolvers are matched on both key
            // and module. Actions are linked to the module's first ActionProcessor service name,
            // which is null when none exists.
            yield return new DataObjectMetadata()
            {
                Name = schemaResult.Schema.GetTitle() ?? dataObjectDefinition.Type.TypeNameToSpaceSeparated(new[] { "DataObject" }),
                Key = dataObjectDefinition.Key,
                Description = description,
                Schema = schemaResult.Schema.ToJsonDocument(),
                CreateEndpoint = true,
                Keys = GetDataObjectKeys(
                        dataObjectDefinition,
                        extractionReport.DataObjectKeyDefinitions
                            .Where(w => w.DataObjectUrlPart == dataObjectDefinition.Key &&
                                        w.ModuleId == dataObjectDefinition.ModuleId),
                        extractionReport.DefaultKeyResolvers
                            .Where(w => w.Key == dataObjectDefinition.ModuleId)
                            .Select(s => s.Value))
                    .ToArray(),
                Actions = GetDataObjectActionMetadata(
                        extractionReport.ActionHandlerDefinitions
                            .Where(w => w.DataObjectKey == dataObjectDefinition.Key &&
                                        w.ModuleId == dataObjectDefinition.ModuleId),
                        extractionReport.ServiceDefinitions
                            .FirstOrDefault(f =>
                                f.ModuleId == dataObjectDefinition.ModuleId &&
                                f.Type == ServiceType.ActionProcessor)?.Name)
                    .ToArray()
            };
        }
    }

    /// <summary>
    /// Finds the data object type behind a reader from the type argument of its
    /// IAsyncDataReader&lt;T&gt; implementation; it logs, flags and returns null when the reader
    /// does not implement that interface.
    /// </summary>
    private Type? GetDataObjectTypeFromDataReaderType(Type dataReaderType,
        string dataObjectKey)
    {
        // get the type of T from the IAsyncDataReader<T> interface
        var dataReaderInterface = dataReaderType.GetInterfaces().SingleOrDefault(i =>
            i.IsGenericType &&
            i.GetGenericTypeDefinition() == typeof(IAsyncDataReader<>));

        if (dataReaderInterface == null)
        {
            _logger.LogError(
                "Data reader {DataReaderType} does not implement interface {InterfaceType}. Data object '{DataObjectKey}' cannot be registered.",
                dataReaderType.Name, "IAsyncDataReader", dataObjectKey);
            FoundErrors = true;
            return null;
        }
        // Takes T, and the loop below then unwraps nested generics by repeatedly taking the first
        // type argument: for IAsyncDataReader<IAsyncEnumerable<Customer>> this goes
        // IAsyncEnumerable<Customer>, then Customer, which has no arguments and ends the loop.
        var dataObjectType = dataReaderInterface.GetGenericArguments().First();

        // If T is an IAsyncEnumerable, IList, or IEnumerable, then get the type of T
        while (dataObjectType.GetGenericArguments().Length > 0)
        {
            dataObjectType = dataObjectType.GetGenericArguments().First();
        }

        return dataObjectType;
    }

    /// <summary>
    /// Yields key metadata from the key attributes on the data object type, skipping overlong keys
    /// and any primary key after the first. It then warns if the module registered neither key
    /// definitions nor default resolvers for the object.
    /// </summary>
    private IEnumerable<DataObjectKeyMetadata> GetDataObjectKeys(
        DataObjectDefinition dataObjectDefinition,
        IEnumerable<DataObjectKeyDefinition> dataObjectKeyDefinitions,
        IEnumerable<DataObjectKey> defaultDataObjectKey)
    {
        var foundPrimary = false;
        foreach (var key in dataObjectDefinition.Type.GetKeysFromAttributes())
        {
            // Length is checked before the primary check, so an overlong primary key does not
            // claim the single primary slot.
            if (key.UrlPart.Length > MaxKeyLength)
            {
                _logger.LogError(
                    "Data object key's key (UrlPart) '{DataObjectKeyKey}' is too long. Max length is {MaxLength}. Shorten the value supplied in [PrimaryKeyAttribute] or [KeyAttribute] on {DataObjectType}.",
                    key.UrlPart, MaxKeyLength, dataObjectDefinition.Type.Name);
                FoundErrors = true;
                continue;
            }

            // Validate primary key uniqueness
            if (key.IsPrimary)
            {
                // With two primary keys in the order returned, the first is yielded and sets
                // foundPrimary; the second is logged, flagged and dropped, while non-primary keys
                // pass regardless.
                if (foundPrimary)
                {
                    _logger.LogError("Multiple primary keys found for data object '{DataObjectKey}' for module '{ModuleId}'. Only one primary key is allowed.",
                        dataObjectDefinition.Key, dataObjectDefinition.ModuleId);
                    FoundErrors = true;
                    continue;
                }

                foundPrimary = true;

            }

            yield return new DataObjectKeyMetadata
            {
                Key = key.UrlPart,
                IsPrimary = key.IsPrimary,
                PropertyNames = key.PropertyNames
            };
        }

        // This check runs only after the loop finishes, which the ToArray in GetDataObjectMetadata
        // ensures; the definitions are used only for this count, and a zero total is a warning,
        // not an error.
        if (dataObjectKeyDefinitions.Count() + defaultDataObjectKey.Count() == 0)
        {
            _logger.LogWarning("No key registration for data object '{DataObjectKey}' found in the cache writer service definition for module '{Module}'. Change detection will not work for this object.",
                dataObjectDefinition.Key, dataObjectDefinition.ModuleId);
        }
    }

    /// <summary>
    /// Lazily builds action metadata for each handler of one data object. Any handler whose key is
    /// too long, whose types cannot be resolved or whose schemas fail is omitted. serviceName is
    /// only passed through to the real-time processing metadata.
    /// </summary>
    private IEnumerable<ActionMetadata> GetDataObjectActionMetadata(
        IEnumerable<ActionHandlerDefinition> actionHandlerDefinitions,
        string? serviceName)
    {
        foreach (var actionHandler in actionHandlerDefinitions)
        {
            // The key length is checked before any reflection, so a handler with an overlong key
            // is never inspected further.
            if (actionHandler.ActionKey.Length > MaxKeyLength)
            {
                _logger.LogError(
                    "Action key '{ActionKey}' is too long. Max length is {MaxLength}. Shorten the length of the 'actionUrlPart' parameter provided to the {MethodName} method on its action handler service definition.",
                    actionHandler.ActionKey, MaxKeyLength, nameof(Abstraction.Hosting.IActionHandlerService.RegisterHandlerForDataObjectAction));
                FoundErrors = true;
                continue;
            }

            // Load data from action handler definition
            var actionTypes = GetActionTypesFromActionHandler(
                actionHandler.ActionHandlerType,
                actionHandler.DataObjectKey,
                actionHandler.ActionKey);

            // GetActionTypesFromActionHandler already logged and flagged the reason, so the
            // handler is simply skipped here.
            if (!actionTypes.HasValue)
            {
                continue;
            }


            // TryGenerateActionSchemas logs each failed schema itself; only the shared flag is set
            // here.
            if (!TryGenerateActionSchemas(
                    actionTypes.Value,
                    actionHandler,
                    out var jsonSchemaResult))
            {
                FoundErrors = true;
                continue;
            }

            var description = jsonSchemaResult.DefinitionSchema.GetDescription() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(description))
            {
                _logger.LogWarning(
                    "No description found for action {ActionKey} in data object {DataObjectKey} on module {ModuleId}. A description attribute can be added to the class {ActionDefinitionType} to provide a description.",
                    actionHandler.ActionKey,
                    actionHandler.DataObjectKey,
                    actionHandler.ModuleId,
                    actionTypes.Value.ActionDefinitionType.Name);
            }

            // dataObjectName feeds both the action name derivation and the real-time processing
            // metadata.
            var dataObjectName = actionHandler.DataObjectType.DataObjectTypeToPascal();

            // Resolving the attribute instantiates the action definition type, so that type needs
            // a constructor Activator.CreateInstance can call.
            var realTimeActionProcessingAttribute = GetRealTimeActionProcessingAttribute(actionTypes.Value.ActionDefinitionType);

            // The action name is derived from the definition type's name by passing "Action" and
            // then the data object name to the Trim helper, in that order.
            var actionName = actionTypes.Value.ActionDefinitionType.Name.Trim("Action").Trim(dataObjectName);

            // Keys containing a hyphen get a space-separated display name; real-time processing is
            // requested exactly when an attribute was resolved.
            yield return new ActionMetadata()
            {
                Name = actionHandler.ActionKey.Contains('-') ? actionName.TypeNameToSpaceSeparated() : actionName,
                Description = description,
                Key = actionHandler.ActionKey,
                InputSchema = jsonSchemaResult.InputSchema.ToJsonDocument(),
                OutputSchema = jsonSchemaResult.OutputSchema.ToJsonDocument(),
                FailureSchema = jsonSchemaResult.FailureSchema.ToJsonDocument(),
                ShouldCreateRealTimeActionProcessing = realTimeActionProcessingAttribute is not null,
                RealTimeActionProcessing = realTimeActionProcessingAttribute?.ToMetadata(serviceName, dataObjectName, actionName),
            };
        }
    }

    /// <summary>
    /// Resolves the action definition type from the handler's IActionHandler&lt;T&gt; interface,
    /// and its input, output and failure types from T's IAction&lt;TIn, TOut, TError&gt; interface;
    /// each failed step logs, flags and returns null.
    /// </summary>
    private (
        Type ActionDefinitionType,
        Type InputType,
        Type OutputType,
        Type FailureType)?
        GetActionTypesFromActionHandler(Type actionHandlerType,
            string dataObjectKey, string actionKey)
    {
        // get the type of T from the IActionHandler<T> interface
        var actionHandlerInterface = actionHandlerType.GetInterfaces().SingleOrDefault(i =>
            i.IsGenericType &&
            i.GetGenericTypeDefinition() == typeof(IActionHandler<>));

        if (actionHandlerInterface == null)
        {
            _logger.LogError(
                "Action handler {ActionHandlerType} does not implement interface {InterfaceType}. Action '{ActionKey}' cannot be registered found on data object {DataObjectKey}.",
                actionHandlerType.Name,
                "IActionHandler",
                actionKey,
                dataObjectKey);
            FoundErrors = true;
            return null;
        }
        var actionDefinitionType = actionHandlerInterface.GetGenericArguments().FirstOrDefault();
        if (actionDefinitionType is null)
        {
            _logger.LogError(
                "Unable to determine action definition type from action handler {ActionHandlerType}. Action '{ActionKey}' cannot be registered found on data object {DataObjectKey}.",
                actionHandlerInterface.Name,
                actionKey,
                dataObjectKey);
            FoundErrors = true;
            return null;
        }

        // Derive IAction from the IActionHandlers generic type (IActionHandler<T> where T : IAction<TIn, TOut, TError>)
        var actionInterface = actionDefinitionType.GetInterfaces().SingleOrDefault(i =>
            i.IsGenericType &&
            i.GetGenericTypeDefinition() == typeof(IAction<,,>));

        if (actionInterface == null)
        {
            _logger.LogError(
                "Action {ActionType} does not implement interface {InterfaceType}. Action '{ActionKey}' cannot be registered found on data object {DataObjectKey}.",
                actionHandlerInterface.Name,
                "IAction",
                actionKey,
                dataObjectKey);
            FoundErrors = true;
            return null;
        }
        // The three type arguments map by position: for IAction<TIn, TOut, TError>, index 0 is the
        // input, 1 the output and 2 the failure type.
        var actionTypes = actionInterface.GetGenericArguments();
        return (actionDefinitionType, actionTypes[0], actionTypes[1], actionTypes[2]);
    }

    /// <summary>
    /// Decides whether an action enables real-time processing. An
    /// EnableRealTimeActionProcessingAttribute declared directly on the type wins. Otherwise a
    /// CreateRtap property read from a fresh instance is consulted, and only a value of true yields
    /// a default attribute.
    /// </summary>
    private EnableRealTimeActionProcessingAttribute? GetRealTimeActionProcessingAttribute(Type actionDefinitionType)
    {
        var instance = Activator.CreateInstance(actionDefinitionType);
        if (instance is null)
        {
            _logger.LogError("Unable to create instance of action definition type {ActionDefinitionType}.",
                actionDefinitionType);
            FoundErrors = true;
            return null;
        }
        // Inherited attributes are excluded, and the exact type comparison ignores subclasses of
        // the attribute.
        if (actionDefinitionType.GetCustomAttributes(typeof(EnableRealTimeActionProcessingAttribute), false).FirstOrDefault(w =>
            w.GetType() == typeof(EnableRealTimeActionProcessingAttribute)) is EnableRealTimeActionProcessingAttribute attribute)
        {
            return attribute;
        }

        // For backwards compatibility, check the property value
        _logger.LogInformation("Action definition type {ActionDefinitionType} does not have the 'EnableRealTimeActionProcessing' attribute. Falling back to `CreateRtap` property",
            actionDefinitionType);

        // Reaching this point means no attribute was found; a missing CreateRtap property is an
        // error, while a value that is false or null just means no real-time processing.
        var property = actionDefinitionType.GetProperty("CreateRtap");
        if (property is null)
        {
            _logger.LogError("Action definition type {ActionDefinitionType} does not implement the 'CreateRtap' property.",
                actionDefinitionType);
            FoundErrors = true;
            return null;
        }
        return (bool?)property.GetValue(instance) == true
            ? new EnableRealTimeActionProcessingAttribute()
            : null;
    }

    /// <summary>
    /// Generates schemas for the definition, input, output and failure types together and succeeds
    /// only when all four do, so result is non-null exactly when true is returned.
    /// </summary>
    private bool TryGenerateActionSchemas(
        (
            Type ActionDefinitionType,
            Type InputType,
            Type OutputType,
            Type FailureType) actionTypes,
        ActionHandlerDefinition actionHandlerDefinition,
        [MaybeNullWhen(false)] out ActionSchemaGenerationResult result)
    {
        var hasErrors = false;

        // All four are generated before hasErrors is checked, so every failing type is logged in
        // one pass rather than stopping at the first.
        var definitionResult = GenerateSchema(actionTypes.ActionDefinitionType, "action definition type");
        var inputResult = GenerateSchema(actionTypes.InputType, "action input type");
        var outputResult = GenerateSchema(actionTypes.OutputType, "action output type");
        var failureResult = GenerateSchema(actionTypes.FailureType, "action failure type");

        if (hasErrors)
        {
            result = null;
            return false;
        }

        result = new ActionSchemaGenerationResult()
        {
            DefinitionSchema = definitionResult.Schema,
            InputSchema = inputResult.Schema,
            OutputSchema = outputResult.Schema,
            FailureSchema = failureResult.Schema
        };
        return true;

        // Local function that shares hasErrors and the handler definition with the enclosing
        // method; it sets hasErrors on any failure and returns the result either way.
        SchemaGenerationResult GenerateSchema(Type type, string contextOfType)
        {
            var result = _schemaBuilder.GenerateJsonSchema(type);
            if (result is default(SchemaGenerationResult) ||
                !result.IsSuccessful ||
                result.Schema == null)
            {
                hasErrors = true;
                if (result.HasCircularReferences)
                {
                    _logger.LogError(
                        "Circular references found in {TypeName}.",
                        type);
                }
                else
                {
                    _logger.LogError(
                        "Error creating {ContextOfType} schema for action {ActionKey} in data object {DataObjectKey} on module {ModuleId}: {ErrorMessage}",
                        contextOfType,
                        actionHandlerDefinition.ActionKey, actionHandlerDefinition.DataObjectKey,
                        actionHandlerDefinition.ModuleId,
                        result.ErrorMessage);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Combines this module's data objects from readers and from action handlers, keyed by data
    /// object key, so an object referenced only by an action still gets metadata.
    /// </summary>
    private IEnumerable<DataObjectDefinition> GetDataObjectDefinitions(
        IEnumerable<DataReaderDefinition> dataReaderDefinitions,
        IEnumerable<ActionHandlerDefinition> actionHandlerDefinitions)
    {
        var encounteredDataObjects = new HashSet<string>();

        foreach (var dataReaderDefinition in dataReaderDefinitions)
        {
            var type = GetDataObjectTypeFromDataReaderType(dataReaderDefinition.DataReaderType,
                dataReaderDefinition.DataObjectKey);
            if (type == null)
            {
                continue;
            }
            // Keys are recorded only for readers whose type resolved, so a handler for the same
            // key can still contribute the object when its reader failed.
            encounteredDataObjects.Add(dataReaderDefinition.DataObjectKey);

            yield return new DataObjectDefinition
            {
                Type = type,
                Key = dataReaderDefinition.DataObjectKey,
                ModuleId = dataReaderDefinition.ModuleId
            };
        }

        // Data objects can also be included if they are referenced in an action handler, not just a reader
        foreach (var handlerDefinition in actionHandlerDefinitions)
        {
            // HashSet.Add returns false for a key already seen, so a handler-derived definition,
            // using the handler's declared data object type, is yielded only the first time a new
            // key appears.
            if (encounteredDataObjects.Add(handlerDefinition.DataObjectKey))
            {
                yield return new DataObjectDefinition
                {
                    Type = handlerDefinition.DataObjectType,
                    Key = handlerDefinition.DataObjectKey,
                    ModuleId = handlerDefinition.ModuleId
                };
            }
        }
    }
}
