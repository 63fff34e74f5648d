/*
 * Stored system configuration; its Id is passed when building the connection context.
 */
namespace PELNERIX.Hosting;

public class SystemConfig
{
    public int Id { get; set; }
    public string Configuration { get; set; }
}
