using System;

namespace Galmeza.Connector.SDK.Client.AppNetwork
{
	/// <summary>
	/// List of support Operation types that can be used to Create, Read, Update or Delete a Data Object
	/// </summary>
	public enum UpdateOperation // Note - don't change the numbering as old versions of code (including other APIs) may be relying on it
	{
		/// <summary>
		/// Insert a new object
		/// </summary>
		Insert = 0,

		/// <summary>
		/// Update an Object
		/// </summary>
		Update = 1,

		/// <summary>
		/// Delete an Object
		/// </summary>
		Delete = 2,

		/// <summary>
		/// Insert or Update an Object
		/// </summary>
		Upsert = 3
	}
}
