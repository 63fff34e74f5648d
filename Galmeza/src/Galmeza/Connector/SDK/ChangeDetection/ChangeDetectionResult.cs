using System.ComponentModel;
using Galmeza.Connector.ChangeDetection;

namespace Galmeza.Connector.SDK.ChangeDetection;

/// <summary>
/// Contains the changed object, a unique value (e.g. unique id) used in persistent storage, and the change detection type of the change.
/// </summary>
public class ChangeDetectionResult
{
    public object Object { get; }
    public string UniqueValue { get; }
    public ChangeDetectionResultType Type { get; }

    public ChangeDetectionResult(object obj, string uniqueValue, ChangeDetectionResultType type)
    {
        // The unique value is the key in persistent storage, so an empty one could not identify
        // the object.
        if (string.IsNullOrWhiteSpace(uniqueValue))
        {
            throw new ArgumentException("Value cannot be null or whitespace.", nameof(uniqueValue));
        }
        
        // Casting an undefined integer to the enum passes type checks, so it has to be rejected
        // here explicitly.
        if (!Enum.IsDefined(typeof(ChangeDetectionResultType), type))
        {
            throw new InvalidEnumArgumentException(nameof(type), (int)type, typeof(ChangeDetectionResultType));
        }

        Object = obj;
        UniqueValue = uniqueValue;
        Type = type;
    }
}
