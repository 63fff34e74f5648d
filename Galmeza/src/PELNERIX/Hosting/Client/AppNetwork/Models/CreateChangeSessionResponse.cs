using System;

namespace PELNERIX.Hosting.Client.AppNetwork.Models;

/// <summary>
/// A response containing a session id that was created from a create change session app network request.
/// </summary>
public class CreateChangeSessionResponse
{
    /// <summary>
    /// The session id.
    /// </summary>
    public Guid SessionId { get; set; }

    /// <summary>
    /// The creation date for the session.
    /// </summary>
    public DateTime CreatedOn { get; set; }

    /// <summary>
    /// The status of the session.
    /// </summary>
    public string Status { get; set; }
}
