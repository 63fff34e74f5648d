/*
 * Data shapes for queued actions: each one carries codes, a JSON payload, a status and a partner
 * system. QueuedActions wraps one page of them with its limit, offset and link to the next page.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PELNERIX.Hosting.Action;

public class QueuedAction
{
    public Guid Id { get; set; }

    public string DataObjectCode { get; set; }
    
    public string SubscriberCode { get; set; }

    public string ActionCode { get; set; }

    public JsonDocument Data { get; set; }

    public DateTime CreatedUtc { get; set; }

    public DateTime ModifiedUtc { get; set; }

    public ActionStatus Status { get; set; }
    
    public Subscriber PartnerSystem { get; set; }
}

public class QueuedActions
{
    public int Limit { get; set; }

    public int Offset { get; set; }

    public List<QueuedAction> Data { get; set; }

    public string Next { get; set; }
}
