/*
 * Describes a file by name, MIME type, byte size and a URL it can be fetched from. JSON names and
 * schema attributes let it be serialized and described in a generated JSON schema.
 * FilePointerHandler builds these from staged streams or remote URLs and later reads content back
 * from Location.
 */
using System.Text.Json.Serialization;
using Json.Schema.Generation;

namespace Galmeza.Connector.SDK.FileConnectivity;

/// <summary>
/// A file on a file system or remote resource
/// </summary>
[Title("File Pointer")]
[Description("Represents a file stored in a target system or staged in Galmeza.")]
public class FilePointer
{
    /// <summary>
    /// These are the fallbacks FilePointerHandler uses when no content type or filename is given or
    /// found.
    /// </summary>
    public const string DefaultContentType = "application/octet-stream";
    public const string DefaultFilename = "untitled";

    [JsonPropertyName("filename")]
    [Title("Filename")]
    public required string Filename { get; init; } = DefaultFilename;

    [JsonPropertyName("contentType")]
    [Title("Content Type")]
    [Description("MIME type of the file, e.g. 'application/pdf', 'image/png', etc.")]
    public required string ContentType { get; init; } = DefaultContentType;

    [JsonPropertyName("size")]
    [Title("Size")]
    [Description("Size of the file in bytes.")]
    public required long Size { get; init; }

    [WriteOnly]
    [JsonPropertyName("location")]
    [Title("Location")]
    [Description("Location (public or pre-signed URL) where the file can be accessed or downloaded from.")]
    [Required]
    public required string Location { get; init; }
}
