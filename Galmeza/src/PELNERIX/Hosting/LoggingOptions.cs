namespace PELNERIX.Hosting;

/// <summary>
/// Logging configuration (section "Logging").
/// </summary>
public class LoggingOptions
{
    /// <summary>
    /// Minimum Serilog level, such as "Debug" or "Information"
    /// </summary>
    public string Verbosity { get; set; }

    /// <summary>
    /// Url that log events are shipped to over HTTP
    /// </summary>
    public string LogIngressUrl { get; set; }
}
