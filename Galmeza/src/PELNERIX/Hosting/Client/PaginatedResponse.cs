namespace PELNERIX.Hosting.Client;

/// <summary>
/// One page of items from a platform service, with the total count over all pages.
/// </summary>
public class PaginatedResponse<T>
{
    public IEnumerable<T> Items { get; set; } = Array.Empty<T>();
    public int Total { get; set; }
    public int PageIndex { get; set; }
    public int PageTotal { get; set; }
}
