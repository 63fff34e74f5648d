using System;
using System.Collections.Generic;

namespace PELNERIX.Hosting.Client.AppNetworkExplorer.Models;

/// <summary>
/// List actions request class.
/// </summary>
public class ListActionsRequest
{
    /// <summary>
    /// Gets or sets the subscriber identifier.
    /// </summary>
    public int SubscriberId { get; set; }

    /// <summary>
    /// Gets or sets the status filter.
    /// </summary>
    public ExplorerFilter StatusFilter { get; set; }

    /// <summary>
    /// Gets or sets the application filter.
    /// </summary>
    public ExplorerFilter AppFilter { get; set; }
        
    /// <summary>
    /// Gets or sets the action path filter.
    /// </summary>
    public ExplorerFilter ActionPathFilter { get; set; }

    /// <summary>
    /// Gets or sets the start created date.
    /// </summary>
    public DateTimeOffset? StartCreatedDate { get; set; }

    /// <summary>
    /// Gets or sets the end created date.
    /// </summary>
    public DateTimeOffset? EndCreatedDate { get; set; }

    /// <summary>
    /// Gets or sets the start modified date.
    /// </summary>
    public DateTimeOffset? StartModifiedDate { get; set; }

    /// <summary>
    /// Gets or sets the end modified date.
    /// </summary>
    public DateTimeOffset? EndModifiedDate { get; set; }

    /// <summary>
    /// Gets or sets the ids.
    /// </summary>
    public Guid[] Ids { get; set; }

    /// <summary>
    /// Gets or sets the input filters.
    /// </summary>
    public List<ExplorerFilter> InputFilters { get; set; }

    /// <summary>
    /// Gets or sets the output filters.
    /// </summary>
    public List<ExplorerFilter> OutputFilters { get; set; }
}
