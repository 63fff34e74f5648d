/*
 * Reads a type's primary-key and alternate-key attributes and turns them into DataObjectKey values
 * whose property names are rewritten to the names used in JSON.
 */
using System.Reflection;
using System.Text.Json.Serialization;
using Galmeza.Connector.SDK.CacheWriter;

namespace Galmeza.Connector.SDK.Metadata;

public static class TypeExtensions
{
    /// <summary>
    /// Returns an empty list when no primary key attribute is found. Only the first primary key is
    /// used, alternate keys are added only after it, and the third constructor argument is true for
    /// the primary key and false for each alternate.
    /// </summary>
    public static List<DataObjectKey> GetKeysFromAttributes(this Type type)
    {
        List<Attribute> attributes = type.GetTypeInfo().GetCustomAttributes().ToList();
        List<DataObjectKey> keys = [];
        var primaryKeys = attributes.Where(x => x.GetType().IsAssignableFrom(typeof(PrimaryKeyAttribute)));
        var alternateKeys = attributes.Where(x => x.GetType().IsAssignableFrom(typeof(AlternateKeyAttribute)));

        var primaryKey = primaryKeys.FirstOrDefault() as PrimaryKeyAttribute;
        if (primaryKey != null)
        {
            var propertyNames = type.CorrectPropertyNamesForJson(primaryKey.PropertyNames) ?? [];
            keys.Add(new DataObjectKey(primaryKey.UrlPart, propertyNames, true));
            foreach (var alternateKey in alternateKeys)
            {
                var key = alternateKey as AlternateKeyAttribute;
                var alternatePropertyNames = type.CorrectPropertyNamesForJson(key!.PropertyNames);
                keys.Add(new DataObjectKey(key.UrlPart, alternatePropertyNames, false));
            }
        }

        return keys;
    }

    /// <summary>
    /// Names are matched case-sensitively against public property names. A
    /// JsonPropertyNameAttribute replaces the name and anything else passes through unchanged, so
    /// OrderId marked [JsonPropertyName("order_id")] becomes "order_id" while an unknown "Foo"
    /// stays "Foo".
    /// </summary>
    private static string[] CorrectPropertyNamesForJson(this Type type, string[] propertyNames)
    {
        var properties = type.GetProperties();
        var result = new List<string>();


        foreach (var property in propertyNames)
        {
            var propertyName = property;
            var propertyInfo = properties.FirstOrDefault(x => x.Name == property);
            var jsonPropertyAttribute = propertyInfo?
                .GetCustomAttributes(typeof(JsonPropertyNameAttribute))
                .FirstOrDefault() as JsonPropertyNameAttribute;
            if (jsonPropertyAttribute != null)
            {
                propertyName = jsonPropertyAttribute.Name;
            }

            result.Add(propertyName);
        }


        return result.ToArray();
    }
}
