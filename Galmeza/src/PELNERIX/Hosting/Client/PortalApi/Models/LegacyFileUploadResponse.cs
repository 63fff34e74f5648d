/*
 * Reply describing an uploaded file. Its Filename property maps to the JSON name FileName.
 */
using System.Text.Json.Serialization;

namespace PELNERIX.Hosting.Client.PortalApi.Models;

public class LegacyFileUploadResponse
{
    public int Id { get; set; }

    [JsonPropertyName("FileName")]
    public string Filename { get; set; }

    public string FileType { get; set; }
}
