/*
 * Run request record; JobId is used to build the connection context, and non-blank
 * ConfigurationJson must parse as JSON before the run proceeds.
 */
using System;

namespace PELNERIX.Hosting;

public class ServiceRunRequest
{
    public int Id { get; set; }
    public int ServiceConfigurationId { get; set; }
    public Guid JobId { get; set; }
    public JobStatus JobStatus { get; set; }
    public DateTime ExpirationDateUtc { get; set; }
    public int? ServiceSequenceJobLogId { get; set; }
    public string ConfigurationJson { get; set; }
}
