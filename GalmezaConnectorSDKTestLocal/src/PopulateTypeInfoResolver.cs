using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Galmeza.Connector.SDK.Test.Local;

/// <summary>
/// Wraps a type info resolver so that deserializing into the target's type fills the target itself
/// instead of a new instance. Only the first instance of that type (the root) is the target; nested
/// objects of the same type are created as usual.
/// </summary>
public class PopulateTypeInfoResolver : IJsonTypeInfoResolver
{
    private readonly object _target;
    private readonly IJsonTypeInfoResolver _inner;
    private bool _targetUsed;

    public PopulateTypeInfoResolver(object target, IJsonTypeInfoResolver inner)
    {
        _target = target;
        _inner = inner;
    }

    public JsonTypeInfo? GetTypeInfo(Type type, JsonSerializerOptions options)
    {
        var typeInfo = _inner.GetTypeInfo(type, options);
        if (typeInfo == null || type != _target.GetType() || typeInfo.Kind != JsonTypeInfoKind.Object)
            return typeInfo;

        var createObject = typeInfo.CreateObject;
        typeInfo.CreateObject = () =>
        {
            if (_targetUsed)
                return createObject!();
            _targetUsed = true;
            return _target;
        };
        return typeInfo;
    }
}
