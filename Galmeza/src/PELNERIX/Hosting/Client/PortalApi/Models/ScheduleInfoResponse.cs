/*
 * Reply linking a schedule Id to a job id and a service sequence schedule id.
 */
namespace PELNERIX.Hosting.Client.PortalApi.Models;

public class ScheduleInfoResponse
{
    public int Id { get; set; }
    public Guid JobId { get; set; }
    public int ServiceSequenceScheduleId { get; set; }
}
