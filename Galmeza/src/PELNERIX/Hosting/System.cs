/*
 * System definition: ConfigSchema validates the system configuration, and SettingsSchema, when
 * non-blank, validates Settings. Inside this namespace the name System refers to this class, not
 * the System namespace.
 */
using System;

namespace PELNERIX.Hosting;

public class System
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Description { get; set; }
    public string DisplayName { get; set; }
    public string SystemCode { get; set; }
    public string MinVersion { get; set; }
    public string MaxVersion { get; set; }
    public string SdbName { get; set; }
    public string ConfigSchema { get; set; }
    public int? SystemTypeId { get; set; }
    public Guid SystemKey { get; set; }
    public int? OrganizationId { get; set; }
    public string SettingsSchema { get; set; }
    public string Settings { get; set; }
}
