/*
 * Service definition whose ConfigSchema is the JSON schema the service configuration is validated
 * against.
 */
using System;

namespace PELNERIX.Hosting;

public class Service
{
    public int Id { get; set; }
    public string ServiceName { get; set; }
    public DateTime CreatedUtc { get; set; }
    public bool IsConnectorAppService { get; set; }
    public int SystemId { get; set; }
    public string ConfigSchema { get; set; }
}
