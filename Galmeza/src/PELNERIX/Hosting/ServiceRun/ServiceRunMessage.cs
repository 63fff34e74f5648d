using Galmeza.Connector.SDK.Client.Testing;

namespace PELNERIX.Hosting.ServiceRun;

/// <summary>
/// The message that starts a run: a dequeued job request or a portal-created run. A service run
/// carries the job, system, service and subscriber ids; a connection test carries the connection
/// and test ids.
/// </summary>
public class ServiceRunMessage
{
    public Guid? JobId { get; set; }
    public int? ServiceId { get; set; }
    public int? SystemId { get; set; }
    public int? SubscriberId { get; set; }
    public Guid? ConnectionId { get; set; }
    public Guid? TestId { get; set; }
    public MessageType MessageType { get; set; }
    public int? ScheduleId { get; set; }
    public Guid? ScheduleJobId { get; set; }
    public Guid? CoordinatorServiceJobId { get; set; }
}
