/*
 * String and type-name helpers that derive kebab-case, Pascal-case and space-separated names. Data
 * object types have "DataObject" removed from their names, and a UrlPartAttribute overrides the
 * derived URL segment.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using Galmeza.Connector.SDK.CacheWriter;

namespace Galmeza.Connector.SDK;

public static class NamingExtensions
{
    public static string TypeNameToKebab(this Type type, params string[] ignoreStrings)
    {
        var s = type.Name;
        // Replace removes every occurrence, not just a suffix; a null ignore list is treated as
        // empty.
        foreach (var ignore in ignoreStrings ?? [])
        {
            s = s.Replace(ignore, "");
        }

        return s.PascalToKebabCase();
    }

    public static string TypeNameToPascal(this Type type, params string[] ignoreStrings)
    {
        var s = type.Name;
        foreach (var ignore in ignoreStrings ?? [])
        {
            s = s.Replace(ignore, "");
        }

        return s;
    }

    public static string DataObjectTypeToPascal(this Type type)
    {
        return type.TypeNameToPascal("DataObject");
    }

    private static string DataObjectTypeToKebab(this Type type)
    {
        return type.TypeNameToKebab("DataObject");
    }

    /// <summary>
    /// Uses the first matching UrlPartAttribute's value if present; otherwise "CustomerDataObject"
    /// becomes "Customer", then "customer".
    /// </summary>
    public static string DataObjectUrlPart(this Type type)
    {
        return type.GetTypeInfo().GetCustomAttributes().ToList().FirstOrDefault(x => 
            x.GetType().IsAssignableFrom(typeof(UrlPartAttribute))) is
            UrlPartAttribute urlPartAttribute
            ? urlPartAttribute.UrlPart
            : type.DataObjectTypeToKebab();
    }

    /// <summary>
    /// Inserts a hyphen before an upper-lowercase pair or after a lowercase letter, never at the
    /// start: "CustomerAddress" gives "customer-address", "HTTPClient" gives "http-client", and
    /// "Order2" gives "order-2".
    /// </summary>
    public static string PascalToKebabCase(this string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        return Regex.Replace(
                value,
                "(?<!^)([A-Z][a-z]|(?<=[a-z])[A-Z0-9])",
                "-$1",
                RegexOptions.Compiled)
            .Trim()
            .ToLower();
    }

    public static string TypeNameToSpaceSeparated(this Type type, string[] ignoreStrings = null)
    {
        return type.Name.TypeNameToSpaceSeparated(ignoreStrings);
    }

    public static string TypeNameToSpaceSeparated(this string target, string[] ignoreStrings = null)
    {
        var s = target;
        foreach (var ignore in ignoreStrings ?? [])
        {
            s = s.Replace(ignore, "");
        }

        // \B skips the first letter, so "CustomerAddress" becomes "Customer Address", while
        // "HTTPClient" becomes "H T T P Client".
        return Regex.Replace(s, "(\\B[A-Z])", " $1");
    }
    
    /// <summary>
    /// Removes one trailing occurrence, ignoring case: "ReportService" with "service" gives
    /// "Report". Null, empty or non-matching input comes back unchanged.
    /// </summary>
    public static string Trim(this string source, string target)
    {
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(target) || 
            !source.EndsWith(target, StringComparison.OrdinalIgnoreCase))
            return source;

        return source[..^target.Length];
    }
}
