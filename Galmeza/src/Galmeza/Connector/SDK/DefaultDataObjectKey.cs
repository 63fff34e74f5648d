/*
 * A key over a single property. It uses the URL part "id" unless one is given, and the
 * parameterless form keys on the property "id" as primary.
 */
using Galmeza.Connector.SDK.CacheWriter;
namespace Galmeza.Connector.SDK;

public class DefaultDataObjectKey : DataObjectKey
{
	public DefaultDataObjectKey()
		:base("id", ["id"], true)
	{
	}

	public DefaultDataObjectKey(string propertyName, bool isPrimary = true)
		: base("id", [propertyName], isPrimary)
	{
	}

	public DefaultDataObjectKey(string urlPart, string propertyName, bool isPrimary = true)
		: base(urlPart, [propertyName], isPrimary)
	{
	}
}
