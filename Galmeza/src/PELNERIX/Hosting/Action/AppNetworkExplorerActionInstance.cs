/*
 * Data shape for an action instance: its status, input, output and context stored as JSON
 * documents, its timestamps, and the path and URL segments that identify the action.
 */
using System.Text.Json;

namespace PELNERIX.Hosting.Action;

public class AppNetworkExplorerActionInstance
{
    public Guid Id { get; set; }

    public string Status { get; set; }

    public JsonDocument InputData { get; set; }

    public JsonDocument OutputData { get; set; }
    
    public JsonDocument Context { get; set; }
    
    public DateTimeOffset CreatedUtc { get; set; }

    public DateTimeOffset ModifiedUtc { get; set; }

    public string ActionPath { get; set; }

    public string DataObjectUrlPart { get; set; }

    public string ActionUrlPart { get; set; }

    public string App { get; set; }

    public int DataObjectActionId { get; set; }
}
