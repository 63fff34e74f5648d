/*
 * Contract that supplies a local test run with its inputs. These are JSON schemas for action
 * responses per status and for data objects, registration and service-configuration schemas and
 * values as JSON strings, queued test actions, data object keys, and connection definitions and
 * type. Service configuration values can be replaced from a JsonDocument. Action handler path
 * lookups take either four separate parts or a DataObjectPath.
 */
using System.Text.Json;
using PELNERIX.Hosting.Action;
using Json.Schema;
using Galmeza.Connector.SDK.Client.AppNetwork;
using Galmeza.Connector.SDK.Client.AuthTypes.Enums;
using Galmeza.Connector.SDK.Client.ConnectivityApi.Models;
using Galmeza.Connector.SDK.CacheWriter;
using PELNERIX.Hosting.SystemInterface;

namespace Galmeza.Connector.SDK.Test.Local;

public interface ITestDataSource
{
    JsonSchema GetActionResponseSchema(ActionStatus outcomeStatus);
    JsonSchema GetDataObjectSchema(string dataObjectUrl);
    string GetConnectorRegistrationSchema();
    string GetConnectorRegistrationValuesJson();
    string GetServiceConfigurationSchema();
    void UpdateServiceConfigurationValues(JsonDocument document);
    string GetServiceConfigurationValuesJson();
    string GetServiceName();
    QueuedActions GetTestQueuedData();
    List<DataObjectKey> GetDataObjectKeys(string dataObjectUrl);
    bool LookupActionHandlerPath(string connectorUrl, string moduleUrl, int moduleVersion, string dataObjectUrl);
    bool LookupActionHandlerPath(DataObjectPath path);
    ConnectionContainer GetConnectionDefinitionsValuesJson();
    ConnectionDefinitionType? GetConnectionType();
}
