using System;

namespace PELNERIX.Hosting.Client.AppNetwork.Models;

/// <summary>
/// A response containing a next action that was dequeued from the app network queue.
/// </summary>
public class DequeuedActionResponse
{
    /// <summary>
    /// The id of subscriber the action was queued on behalf of.
    /// </summary>
    public int SubscriberId { get; set; }

    /// <summary>
    /// The path to the action that you want to run.
    /// </summary>
    public string ActionPath { get; set; }

    /// <summary>
    /// The unique instance id of the action to run. This id will need to be used when reporting the result of the
    /// action run.
    /// </summary>
    public Guid ActionInstanceId { get; set; }
}
