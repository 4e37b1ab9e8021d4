namespace MobApp.Models;

/// <summary>
/// One page of items with the server's paging fields.
/// </summary>
public class PagedResult<T>
{
    public List<T> Items { get; set; } = new();

    public int TotalCount { get; set; }

    public int Page { get; set; }

    public bool HasMore { get; set; }
}
