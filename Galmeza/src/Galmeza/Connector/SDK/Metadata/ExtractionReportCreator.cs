/*
 * Builds an ExtractionReport that describes a connector by reflecting over the types of the
 * process's entry assembly. TryCreateExtractionReport runs six extraction steps in a fixed order:
 * the registration configuration type, connection definitions, action handlers, data readers, data
 * object keys with default resolvers, and service definitions. It stops at the first step that
 * reports failure. Service definition classes are created through their parameterless
 * constructors, and their configuration methods are invoked reflectively against extractor
 * services that collect whatever the classes register. The injected ConnectorDefinition is used to
 * check service module ids and is passed into change detector configuration and service naming.
 */
using System.Reflection;
using PELNERIX.Hosting;
using Humanizer;
using Microsoft.Extensions.Logging;
using Galmeza.Connector.SDK.Abstraction.Hosting;
using Galmeza.Connector.SDK.Client.AuthTypes;
using Galmeza.Connector.SDK.Client.AuthTypes.Enums;
using Galmeza.Connector.SDK.Client.ConnectionDefinitions.Attributes;
using Galmeza.Connector.SDK.Hosting;
using Galmeza.Connector.SDK.Hosting.Configuration;
using Galmeza.Connector.SDK.Metadata.Actions;
using Galmeza.Connector.SDK.Metadata.Connections;
using Galmeza.Connector.SDK.Metadata.DataObjects;
using Galmeza.Connector.SDK.Metadata.Services;
using ConnectionDefinitionAttribute = Galmeza.Connector.SDK.Client.ConnectionDefinitions.Attributes.ConnectionDefinitionAttribute;

namespace Galmeza.Connector.SDK.Metadata;

/// <summary>
/// Each Extract method returns a Success flag along with its data, and logs the reason when it
/// fails instead of throwing for expected problems.
/// </summary>
public class ExtractionReportCreator
{
    private readonly ILogger<ExtractionReportCreator> _logger;
    /// <summary>
    /// Its Modules list validates each service's ModuleId, and the whole object is handed to
    /// ConfigureChangeDetectorProvider and GetServiceName.
    /// </summary>
    private readonly ConnectorDefinition _connectorDefinition;

    public ExtractionReportCreator(ILogger<ExtractionReportCreator> logger, ConnectorDefinition connectorDefinition)
    {
        _logger = logger;
        _connectorDefinition = connectorDefinition;
    }

    /// <summary>
    /// On false, the out report is still assigned, but it holds only the results of the steps that
    /// ran before the failing one. Treat its contents as complete only when the method returns
    /// true.
    /// </summary>
    public bool TryCreateExtractionReport(out ExtractionReport extractionReport)
    {
        extractionReport = new ExtractionReport();

        var registrationConfiguration = ExtractConnectorRegistrationConfigurationType();
        if (!registrationConfiguration.Success)
        {
            return false;
        }
        
        extractionReport.RegistrationConfigurationType = registrationConfiguration.ConfigurationType;

        var connectionDefinitions = ExtractConnectionDefinitions();
        if (!connectionDefinitions.Success)
        {
            return false;
        }

        extractionReport.ConnectionDefinitions = connectionDefinitions.ConnectionDefinitions;

        var actionHandlerDefinitions = ExtractActionHandlerDefinitions();

        if (!actionHandlerDefinitions.Success)
        {
            return false;
        }

        extractionReport.ActionHandlerDefinitions = actionHandlerDefinitions.HandlerDefinitions;

        var dataReaderDefinitions = ExtractDataReaderDefinitions();

        if (!dataReaderDefinitions.Success)
        {
            return false;
        }

        extractionReport.DataReaderDefinitions = dataReaderDefinitions.ReaderDefinitions;

        var dataObjectDefinitions = ExtractDataObjectKeyDefinitions();

        if (!dataObjectDefinitions.Success)
        {
            return false;
        }

        // One ChangeDetectorDefinitions result is split into two report properties: the collected
        // keys and the default resolvers keyed by module.
        extractionReport.DataObjectKeyDefinitions = dataObjectDefinitions.ChangeDefinition.DataObjectKeys;
        extractionReport.DefaultKeyResolvers = dataObjectDefinitions.ChangeDefinition.DefaultResolvers;

        var serviceDefinitions = ExtractServiceDefinitions();

        if (!serviceDefinitions.Success)
        {
            return false;
        }

        extractionReport.ServiceDefinitions = serviceDefinitions.ServiceDefinitions;

        return true;
    }

    /// <summary>
    /// Requires exactly one concrete implementation of IConnectorRegistration&lt;T&gt; and returns
    /// its T. Zero or two implementations log the count found and return failure.
    /// </summary>
    private (bool Success, Type? ConfigurationType) ExtractConnectorRegistrationConfigurationType()
    {
        Type[] types = GetTypesByGenericDefinitionInConnectorAssembly(typeof(IConnectorRegistration<>));

        if (types.Length != 1)
        {
            _logger.LogError("Must be exactly one {TypeName} implementation. Found {Length}.", nameof(IConnectorRegistration<Type>), types.Length);
            return (false, null)!;
        }
        
        // Single throws if the one registration type implements IConnectorRegistration<> with more
        // than one type argument, because the lookup then matches several interfaces.
        var type = types[0].GetInterfaces().Single(i=> i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConnectorRegistration<>))
            .GetGenericArguments().First();
        return (true, type);
    }

    /// <summary>
    /// Never reports failure. An assembly with no attributed types yields success with an empty
    /// array. Unlike the helpers further down, this filter does not exclude abstract types.
    /// </summary>
    private static (bool Success, ConnectionDefinition[] ConnectionDefinitions) ExtractConnectionDefinitions()
    {
        var types = Assembly.GetEntryAssembly()!.GetTypes().Where(t => Attribute.IsDefined(t, typeof(ConnectionDefinitionAttribute)))
            .ToArray();
        if (types.Length == 0)
        {
            return (true, []);
        }
        

        var result = new List<ConnectionDefinition>();
        foreach (var type in types)
        {
            // Matches the attribute by its exact runtime type; the null checks below handle the
            // result of the as-cast.
            var attribute = type.GetCustomAttributes().First(w => w.GetType() == typeof(ConnectionDefinitionAttribute)) as ConnectionDefinitionAttribute;

            // The checks run in this order and the first match wins; a class deriving from none of
            // the three OAuth2 bases is Standard. IsSubclassOf is false for a base class itself,
            // so only derived classes match.
            var connectionType = type.IsSubclassOf(typeof(OAuth2CodeFlowBase)) ? ConnectionDefinitionType.OAuth2CodeFlow
                : type.IsSubclassOf(typeof(OAuth2ClientCredentialsBase)) ? ConnectionDefinitionType.OAuth2ClientCredentials
                : type.IsSubclassOf(typeof(OAuth2PasswordBase)) ? ConnectionDefinitionType.OAuth2Password
                : ConnectionDefinitionType.Standard;

            // Key is the camelized class name, so a class named MyApiConnection gets the key
            // myApiConnection. Name falls back to the class name when there is no attribute.
            result.Add(new ConnectionDefinition
            {
                Name = attribute == null ? type.Name : attribute.Title,
                Description = attribute == null ? string.Empty : attribute.Description,
                Key = type.Name.Camelize(),
                Attributes = MineConnectionDefinitionsAttributes(ExtractAllProperties(type)),
                Type = connectionType
            });
        }

        return (true, result.ToArray());
    }

    /// <summary>
    /// Lazily walks from the given type up the inheritance chain to System.Object, yielding the
    /// properties declared at each level, most-derived type first. DeclaredProperties includes
    /// non-public and static properties, so any of them carrying the attribute are picked up too.
    /// </summary>
    private static IEnumerable<PropertyInfo> ExtractAllProperties(Type? type)
    {
        while (true)
        {
            foreach (var item in type!.GetTypeInfo().DeclaredProperties)
            {
                yield return item;
            }

            // Only System.Object has a null BaseType on a class chain, so the walk ends after its
            // properties are yielded.
            if (type.BaseType == null)
                break;

            type = type.BaseType;
        }
    }

    /// <summary>
    /// Produces one DefinitionDetails for each property marked with ConnectionPropertyAttribute and
    /// skips every other property. Properties whose category is "object" recurse into their element
    /// type, so nested settings classes become nested Attributes arrays.
    /// </summary>
    private static List<DefinitionDetails> MineConnectionDefinitionsAttributes(IEnumerable<PropertyInfo> properties)
    {
        var result = new List<DefinitionDetails>();

        foreach (var pi in properties)
        {
            var attribute = pi.GetCustomAttributes().FirstOrDefault(w => w.GetType() == typeof(ConnectionPropertyAttribute)) as ConnectionPropertyAttribute;

            if (attribute == null)
            {
                continue;
            }

            // Stays empty for non-enum properties and ends up as a null Options value below.
            List<DefinitionOption>? options = new ();
            if (pi.PropertyType.IsEnum)
            {
                foreach (var value in pi.PropertyType.GetEnumValues())
                {
                    var numericValue = Convert.ToInt32(value);
                    // Zero-valued enum members are never offered as options. For enum { None = 0,
                    // Basic = 1, Token = 2 }, the options are Basic and Token.
                    if (numericValue == 0)
                    {
                        continue;
                    }
                    
                    options.Add(new DefinitionOption
                    {
                        Label = pi.PropertyType.GetEnumName(value) ?? "",
                        Value = value
                    });
                }
            }

            // The tuple supplies IsArray and Type, and for the "object" category it supplies
            // elementType, which the recursion below walks.
            var typeStructure = pi.PropertyType.AnalyzeTypeStructure();

            // Title falls back to the property name when the attribute's title is empty. Options
            // is null rather than an empty array when nothing was collected.
            result.Add(new DefinitionDetails
            {
                Title = attribute.Title != string.Empty ? attribute.Title : pi.Name,
                Description = attribute.Description,
                IsRequired = attribute.IsRequired,
                IsSensitive = attribute.IsSensitive,
                IsArray = typeStructure.isArray,
                Type = typeStructure.typeCategory,
                Attributes = typeStructure.typeCategory == "object" ? MineConnectionDefinitionsAttributes(ExtractAllProperties(typeStructure.elementType)).ToArray() : null,
                Key = pi.Name.Camelize(),
                Options = options.Count > 0 ? options.ToArray() : null
            });
        }

        return result;
    }

    /// <summary>
    /// One ExtractorActionHandlerService is shared across all action handler definition types, so
    /// ResolvedActionHandlers accumulates the handlers of every type. With no such types the step
    /// succeeds with whatever the new service holds.
    /// </summary>
    private (bool Success, IEnumerable<ActionHandlerDefinition>? HandlerDefinitions) ExtractActionHandlerDefinitions()
    {
        var types = GetTypesByGenericDefinitionInConnectorAssembly(typeof(IActionHandlerServiceDefinition<>));

        var actionHandlerService = new ExtractorActionHandlerService();

        foreach (var type in types)
        {
            var configType = type.GetInterfaces()
                .Single(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IActionHandlerServiceDefinition<>))
                .GetGenericArguments().First();

            // Each definition is created with its parameterless constructor, and a fresh config
            // instance is passed to ConfigureService. The extractor service can then record
            // handlers without a running host.
            var serviceDef = Activator.CreateInstance(type);
            // A type without a public parameterless constructor makes CreateInstance throw here
            // rather than return null. That happens outside the try below, so the exception
            // propagates out of TryCreateExtractionReport.
            if (serviceDef == null)
            {
                _logger.LogError("Failed to create an instance of {TypeName}.", type.Name);
                return (false, null);
            }

            try
            {
                // GetMethod looks the method up by name. If the method is absent, the ?. skips the
                // call without failing. Overloads under that name make GetMethod throw
                // AmbiguousMatchException, which the catch handles. Exceptions raised inside the
                // method arrive wrapped in TargetInvocationException, so the logged message is the
                // wrapper's message.
                type.GetMethod("ConfigureService")?.Invoke(serviceDef, [actionHandlerService, Activator.CreateInstance(configType)]);
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to invoke {TypeName}.ConfigureService method: {Error}", type.Name, e.Message);
                return (false, null);
            }
        }

        return (true, actionHandlerService.ResolvedActionHandlers);
    }

    /// <summary>
    /// Follows the same pattern as the action handler step, but for cache writer definitions. One
    /// ExtractorCacheWriterService collects the data readers of every type.
    /// </summary>
    private (bool Success, IEnumerable<DataReaderDefinition>? ReaderDefinitions) ExtractDataReaderDefinitions()
    {
        var types = GetTypesByGenericDefinitionInConnectorAssembly(typeof(ICacheWriterServiceDefinition<>));

        var readersService = new ExtractorCacheWriterService();

        foreach (var type in types)
        {
            var configType = type.GetInterfaces()
                .Single(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICacheWriterServiceDefinition<>))
                .GetGenericArguments().First();

            var serviceDef = Activator.CreateInstance(type);
            if (serviceDef == null)
            {
                _logger.LogError("Failed to create an instance of {TypeName}.", type.Name);
                return (false, null);
            }

            try
            {
                type.GetMethod("ConfigureService")?.Invoke(serviceDef, [readersService, Activator.CreateInstance(configType)]);
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to invoke {TypeName}.ConfigureService method: {Error}", type.Name, e.Message);
                return (false, null);
            }
        }

        return (true, readersService.ResolvedDataReaders);
    }

    /// <summary>
    /// Scans the same cache writer definition types as the data reader step, but creates new
    /// instances and calls ConfigureChangeDetectorProvider instead. Keys from all types are merged
    /// into one list.
    /// </summary>
    private (bool Success, ChangeDetectorDefinitions ChangeDefinition) ExtractDataObjectKeyDefinitions()
    {
        var types = GetTypesByGenericDefinitionInConnectorAssembly(typeof(ICacheWriterServiceDefinition<>));

        var result = new ChangeDetectorDefinitions();

        foreach (var type in types)
        {
            // A factory per type, so keys and a default resolver of one type are not carried into
            // the next.
            var detectorFactory = new ExtractorChangeDetectorFactory();
            var serviceDef = Activator.CreateInstance(type);
            if (serviceDef == null)
            {
                _logger.LogError("Failed to create an instance of {TypeName}.", type.Name);
                return (false, null!);
            }

            try
            {
                type.GetMethod("ConfigureChangeDetectorProvider")?.Invoke(serviceDef, [detectorFactory, _connectorDefinition]);

                // A default resolver is recorded only when the instance also implements
                // IConnectorServiceDefinition, because the ModuleId key comes from that interface.
                // Otherwise the resolver is dropped while its keys are still collected.
                if (detectorFactory.DefaultKeyResolver != null && serviceDef is IConnectorServiceDefinition connectorServiceDefinition)
                {
                    result.DefaultResolvers.Add(connectorServiceDefinition.ModuleId, detectorFactory.DefaultKeyResolver);
                }

                // This call is inside the try, so an exception from it or from the resolver Add
                // above is logged under the ConfigureChangeDetectorProvider message.
                result.DataObjectKeys.AddRange(detectorFactory.ResolvedDataObjectKeys);
            }
            catch (Exception e)
            {
                _logger.LogError("Failed to invoke {TypeName}.ConfigureChangeDetectorProvider method: {Error}", type.Name, e.Message);
                return (false, null!);
            }
        }

        return (true, result);
    }

    /// <summary>
    /// Each concrete IConnectorServiceDefinition class must name a ModuleId present in the
    /// connector definition's Modules and implement exactly one of the two service interfaces. The
    /// first class that breaks either rule fails the whole step.
    /// </summary>
    private (bool Success, IEnumerable<ServiceDefinition>? ServiceDefinitions) ExtractServiceDefinitions()
    {
        var types = GetTypesByInterfaceInConnectorAssembly(typeof(IConnectorServiceDefinition));
        List<ServiceDefinition> result = new();

        foreach (var type in types)
        {
            var service = Activator.CreateInstance(type);
            // This pattern check covers both a null result and an instance that does not implement
            // the interface.
            if (service is not IConnectorServiceDefinition serviceDefinition)
            {
                _logger.LogError("Failed to create an instance of {TypeName}.", type.Name);
                return (false, null!);
            }

            if (_connectorDefinition.Modules.FirstOrDefault(f=> f.Id == serviceDefinition.ModuleId) == null)
            {
                _logger.LogError("Module id {ModuleId} that is defined for service {ServiceName} does not exist in the Connector's settings.json and can not be registered.", serviceDefinition.ModuleId, type.Name);
                return (false, null!);
            }

            var serviceDefinitionTypes = GetServiceDefinitionTypes(serviceDefinition);
            if (serviceDefinitionTypes == null)
            {
                _logger.LogError("Unable to determine the service type for {TypeName}. Expecting class to implement {PossibleServiceTypes}", type.Name, string.Join(",",nameof(IActionHandlerServiceDefinition<object>), nameof(ICacheWriterServiceDefinition<object>)));
                return (false, null!);
            }

            result.Add(new ServiceDefinition
            {
                Name = serviceDefinition.GetServiceName(_connectorDefinition),
                ConfigurationType = serviceDefinitionTypes.Value.serviceConfigurationType,
                Type = serviceDefinitionTypes.Value.serviceType,
                ModuleId = serviceDefinition.ModuleId
            });
        }

        return (true, result);
    }

    /// <summary>
    /// Selects concrete, non-interface types in the entry assembly that implement any closed form
    /// of the given open generic interface, for example
    /// IActionHandlerServiceDefinition&lt;MyConfig&gt; for IActionHandlerServiceDefinition&lt;&gt;.
    /// </summary>
    private static Type[] GetTypesByGenericDefinitionInConnectorAssembly(Type genericDefinitionType)
    {
        return Assembly.GetEntryAssembly()!.GetTypes().Where(t => t is { IsAbstract: false, IsInterface: false }
            && t.BaseType != null && t.GetInterfaces().Any(i=> i.IsGenericType && i.GetGenericTypeDefinition() == genericDefinitionType))
            .ToArray();
    }

    /// <summary>
    /// Compares interfaces by equality, so it suits only non-generic interfaces such as
    /// IConnectorServiceDefinition.
    /// </summary>
    private static Type[] GetTypesByInterfaceInConnectorAssembly(Type type)
    {
        return Assembly.GetEntryAssembly()!.GetTypes().Where(t => t is { IsAbstract: false, IsInterface: false } 
                                                                  && t.BaseType != null && t.GetInterfaces().Any(i=> i == type))
            .ToArray();
    }

    /// <summary>
    /// Returns the service kind and its configuration type argument. A class implementing
    /// ICacheWriterServiceDefinition&lt;MyConfig&gt; gives (CacheWriter, typeof(MyConfig)).
    /// SingleOrDefault throws if one generic interface is implemented with two different arguments.
    /// </summary>
    private (ServiceType serviceType, Type serviceConfigurationType)? GetServiceDefinitionTypes(IConnectorServiceDefinition serviceDefinition)
    {
        var action = serviceDefinition.GetType().GetInterfaces().SingleOrDefault(i=> i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IActionHandlerServiceDefinition<>));
        var cacheWrite = serviceDefinition.GetType().GetInterfaces().SingleOrDefault(i=> i.IsGenericType && i.GetGenericTypeDefinition() == typeof(ICacheWriterServiceDefinition<>));

        if (action != null && cacheWrite != null)
        {
            _logger.LogError(
                "Service {ServiceName} is both an Action Processor and Cache Writer. It must be one or the other.",
                serviceDefinition.GetType().Name);
            
            return null;
        }

        // Because the case with both interfaces already returned, the order of these two checks
        // does not change the result.
        if (cacheWrite != null)
        {
            return (ServiceType.CacheWriter, cacheWrite.GetGenericArguments().First());
        }

        if (action != null)
        {
            return (ServiceType.ActionProcessor, action.GetGenericArguments().First());
        }

        // Reached when neither interface is implemented. Only the case with both interfaces logs
        // here; the caller logs the list of expected interfaces for this one.
        return null;
    }
}
