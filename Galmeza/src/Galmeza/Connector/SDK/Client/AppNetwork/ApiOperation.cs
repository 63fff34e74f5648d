using System;

namespace Galmeza.Connector.SDK.Client.AppNetwork;

/// <summary>
/// Propvides supported operations for different API calls
/// </summary>
public enum ApiOperation // Note - don't change the numbering as old versions of code (including other APIs) may be relying on it
{
    /// <summary>
    /// Insert a new object
    /// </summary>
    Insert = 0,

    /// <summary>
    /// Update an object
    /// </summary>
    Update = 1,

    /// <summary>
    /// Delete an object
    /// </summary>
    Delete = 2,

    /// <summary>
    /// Get an object
    /// </summary>
    GetObject = 3,

    /// <summary>
    /// Queue an Action into the Runtime Action Processing Service
    /// </summary>
    QueueAction = 4,
    
    /// <summary>
    /// Update an Action that has been queue in the Runtime Action Processing Service
    /// </summary>
    UpdateAction = 5,
}
