/*
 * Stored service configuration; Configuration holds JSON checked against the service schema.
 */
namespace PELNERIX.Hosting;

public class ServiceConfig
{
    public int Id { get; set; }
    public string Description { get; set; }
    public string Configuration { get; set; }
}
