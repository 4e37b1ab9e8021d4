using Shared.Products;

namespace MobApp.Services;

/// <summary>
/// In-memory snapshots of the products page tabs (keys "newest", "purchased", "downloaded"), so a
/// rebuilt page restores its lists, paging and scroll position for the same search text.
/// </summary>
public sealed class ProductsListSessionStore
{
    private readonly object _lock = new();
    private readonly Dictionary<string, SortSnapshot> _snapshots = new(StringComparer.Ordinal);

    public sealed class SortSnapshot
    {
        public List<ProductsDto> Items { get; set; } = new();
        public List<ProductsDto>? LocalPool { get; set; }
        public int NextPage { get; set; }
        public bool HasMoreData { get; set; }
        public string SearchText { get; set; } = string.Empty;
        public HashSet<int>? DownloadedIdSet { get; set; }
        public int FirstVisibleItemIndex { get; set; }
    }

    public void Set(string key, SortSnapshot snapshot)
    {
        lock (_lock)
            _snapshots[key] = snapshot;
    }

    /// <summary>Finds the snapshot only when it was taken under the same search text.</summary>
    public bool TryGet(string key, string searchText, out SortSnapshot snapshot)
    {
        lock (_lock)
        {
            if (_snapshots.TryGetValue(key, out var found)
                && string.Equals(found.SearchText ?? string.Empty, searchText ?? string.Empty, StringComparison.Ordinal))
            {
                snapshot = found;
                return true;
            }
        }

        snapshot = null!;
        return false;
    }

    public void Invalidate(string key)
    {
        lock (_lock)
            _snapshots.Remove(key);
    }

    public void Clear()
    {
        lock (_lock)
            _snapshots.Clear();
    }

    /// <summary>Sets the download flag of every stored item from the current downloaded ids.</summary>
    public void PatchDownloadFlags(IReadOnlyList<int> downloadedIds)
    {
        var ids = downloadedIds.ToHashSet();
        lock (_lock)
        {
            foreach (var snapshot in _snapshots.Values)
            {
                foreach (var p in snapshot.Items)
                    p.IsDownloadedLocally = ids.Contains(p.ProductId);
                if (snapshot.LocalPool != null)
                {
                    foreach (var p in snapshot.LocalPool)
                        p.IsDownloadedLocally = ids.Contains(p.ProductId);
                }
            }
        }
    }

    public void UpdateFirstVisible(string key, int index)
    {
        lock (_lock)
        {
            if (_snapshots.TryGetValue(key, out var snapshot))
                snapshot.FirstVisibleItemIndex = index;
        }
    }
}
