using System.Reflection;

namespace Galmeza.Connector.SDK.ChangeDetection;

/// <summary>
/// Basic reflection-based hash calculation, should not be used for production.
/// </summary>
public static class BasicObjectHashCalculator
{
    private static bool IsSimpleType(Type type)
    {
        // Every value type counts as simple, including user structs, whose own GetHashCode is
        // used.
        return type.IsValueType
            || type.IsPrimitive
            || new[]
            {
                typeof(string),
                typeof(decimal),
                typeof(DateTime),
                typeof(DateTimeOffset),
                typeof(TimeSpan),
                typeof(Guid),
                typeof(byte[])
            }.Contains(type)
            || Convert.GetTypeCode(type) != TypeCode.Object;
    }

    /// <summary>
    /// Currently takes hash from all properties that are "simple types" (e.g. string, int, bool, etc.).
    /// </summary>
    /// <param name="propertiesToExclude">Which properties to exclude from the hash calculation, e.g. Id, modified date etc.</param>
    public static int CalculateHashFromProperties(object obj, string[]? propertiesToExclude = null)
    {
        return CalculateHashFromPropertiesInternal(obj, new List<int>(), propertiesToExclude);
    }

    /// <summary>
    /// Nested objects are never visited, so analyzedReferenceHashes is never read; only
    /// simple-typed properties count.
    /// </summary>
    private static int CalculateHashFromPropertiesInternal(object? obj, IList<int> analyzedReferenceHashes,
        string[]? propertiesToExclude)
    {
        if (obj is null)
        {
            return 0;
        }
        
        var allProperties = obj.GetType().GetProperties().Where(p => IsSimpleType(p.PropertyType));
        if (propertiesToExclude is not null && propertiesToExclude.Any())
        {
            allProperties = allProperties.Where(p => !propertiesToExclude.Contains(p.Name));
        }
        
        var enumerable = allProperties as PropertyInfo[] ?? allProperties.ToArray();
        
        // An object with no eligible properties hashes to 0, the same as null.
        if (!enumerable.Any())
        {
            return 0;
        }

        var first = enumerable.First();

        var val = first.GetValue(obj);
        var hash = val?.GetHashCode() ?? 0;


        // Property order follows reflection order, which is not guaranteed, so the hash is only
        // comparable between runs of the same type metadata.
        foreach (var pi in enumerable.Except(new[] { first }))
        {
            var v = pi.GetValue(obj);

            // Multiplying by 397 before the XOR makes the order of values matter. For example,
            // values 1 then 2 give 1*397^2 = 399.
            hash = (hash * 397) ^ (v?.GetHashCode() ?? 0);
        }

        return hash;
    }
}
