namespace Galmeza.Connector.SDK.Client.AppNetwork;
/// <summary>
/// Provides the supported API Status codes by the CDS API
/// </summary>
public enum ApiStatus
{
    /// <summary>
    /// The Operation was Sucessful
    /// </summary>
    Successful = 0,

    /// <summary>
    /// The Operation Failed
    /// </summary>
    Failed = 1,

    /// <summary>
    /// The Operation has been validated and is ready for processing via the service.
    /// </summary>
    Validated = 2,

    /// <summary>
    /// The Operation has failed validation.
    /// </summary>
    ValidationFailed = 3,


}
