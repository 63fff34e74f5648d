/*
 * Carries the settings that pick how the connector host runs. IsLocal also reads true whenever
 * connector metadata extraction is requested, so an extraction run is treated as local even if
 * IsLocal was initialised false.
 */
using Galmeza.Connector.SDK.Hosting;

namespace PELNERIX.Hosting;
public class CommandLineOptions 
{
    private readonly bool _isLocal;   
    
    public int? ServiceConfigurationId { get; set; }
    public string ModuleId { get; set; } = string.Empty;
    public string DataObjectUrl { get; set; } = string.Empty;
    public string ActionUrl { get; set; } = string.Empty;
    public string ExtractionFilePath { get; init; } = "./connector.json";
    public bool IsLocal 
    { 
        // The stored flag only records what was initialised. The getter ORs it with
        // ExtractConnectorMetadata, so setting IsLocal = false cannot turn local mode off during
        // extraction.
        get => _isLocal || ExtractConnectorMetadata; 
        init => _isLocal = value; 
    }

    public ServiceType ServiceType { get; set; }

    public bool TestingConnection { get; set; }
    public bool ExtractConnectorMetadata { get; init; }
    public bool ExtractionValidationOnly { get; init; }
    
}
