/*
 * Maps module, data object and action url parts to registered handler and data object types, and
 * answers lookups by those same keys. Registering a key again overwrites the earlier type, and
 * lookups for unknown keys return null.
 */
using System;
using System.Collections.Generic;

namespace Galmeza.Connector.SDK.Hosting;

public class ActionObjectTracker : IActionObjectTracker
{
    public Dictionary<(string moduleId, string dataObjectUrl, string actionUrl), Type> _actionHandlers = new();
    public Dictionary<(string moduleId, string dataObjectUrl), Type> _dataObjects = new();

    public void RegisterPath<THandler, TDataObject>(string moduleId, string dataObjectUrl, string actionUrl)
    {
        _actionHandlers[(moduleId, dataObjectUrl, actionUrl)] = typeof(THandler);
        // The data object entry is shared by every action on the same object, so the last
        // registration's TDataObject wins for that module and url part.
        _dataObjects[(moduleId, dataObjectUrl)] = typeof(TDataObject);
    }

    /// <summary>
    /// Records only the data object type; TReader is not stored, so no handler lookup finds this
    /// path.
    /// </summary>
    public void RegisterPath<TReader, TDataObject>(string moduleId, string dataObjectUrl)
    {
        _dataObjects[(moduleId, dataObjectUrl)] = typeof(TDataObject);
    }

    public Type? GetActionHandlerTypeForPath(string moduleId, string dataObjectUrl, string actionUrl)
    {
        // Tuple keys compare each string ordinally and case-sensitively, so "Orders" and "orders"
        // are different paths.
        if (_actionHandlers.ContainsKey((moduleId, dataObjectUrl, actionUrl)))
        {
            return _actionHandlers[(moduleId, dataObjectUrl, actionUrl)];
        }

        return null;
    }

    public Type? GetDataObjectTypeForPath(string moduleId, string dataObjectUrl)
    {
        if (_dataObjects.ContainsKey((moduleId, dataObjectUrl)))
        {
            return _dataObjects[(moduleId, dataObjectUrl)];
        }

        return null;
    }
}
