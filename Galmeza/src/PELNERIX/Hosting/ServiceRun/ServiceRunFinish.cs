namespace PELNERIX.Hosting.ServiceRun;

/// <summary>
/// What is reported when a run ends; a blank ExceptionText means the run finished without error.
/// </summary>
public class ServiceRunFinish
{
    public Guid JobId { get; set; }
    public int? ScheduleId { get; set; }
    public Guid? ScheduleJobId { get; set; }
    public Guid? CoordinatorServiceJobId { get; set; }
    public string ExceptionText { get; set; }
}
