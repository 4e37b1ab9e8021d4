/*
 * Shows branches sorted by name in a popup, narrows them as the user types, and closes with the
 * picked branch. The constructor fills _allBranches once; _filtered is bound to the list and
 * rebuilt from it on every search text change. Picking an item closes with a BranchSelectedResult,
 * and the close button closes with null.
 */
using CommunityToolkit.Maui.Views;
using MobApp.Models;
using MobApp.Utilities;
using Shared.Branches;
using System.Collections.ObjectModel;

namespace MobApp.Views.Popups;

public partial class SelectBranch : Popup<BranchSelectedResult>
{
    public class BranchesModel
    {
        public int BranchId { get; set; }
        public int BranchCode { get; set; }
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// Master list, filled only in the constructor and read by every filter pass.
    /// </summary>
    private readonly ObservableCollection<BranchesModel> _allBranches = new();
    /// <summary>
    /// Clearing and refilling this bound collection raises change notifications, so the list view
    /// updates without resetting ItemsSource.
    /// </summary>
    private readonly ObservableCollection<BranchesModel> _filtered = new();

    public SelectBranch(List<BranchList> branches)
    {
        InitializeComponent();

        // Sorting comes before filtering, so every filtered result keeps name order too.
        foreach (var b in branches.OrderBy(s => s.branchName).ToList())
        {
            // Branches whose code does not parse are dropped and never appear in the list.
            if (LegionSubtitleHelper.TryParseBranchCode(b.branchCode, out var code))
            {
                _allBranches.Add(new BranchesModel
                {
                    Name = b.branchName,
                    BranchId = b.branchId,
                    BranchCode = code
                });
            }
        }

        // Initial population (show all)
        foreach (var item in _allBranches)
            _filtered.Add(item);

        BranchesCollection.ItemsSource = _filtered;

        // Live search: filter on TextChanged
        SearchEntry.TextChanged += SearchEntry_TextChanged;
    }

    private void SearchEntry_TextChanged(object sender, TextChangedEventArgs e)
    {
        var query = (e.NewTextValue ?? string.Empty).Trim();
        ApplyFilter(query);
    }

    private void ApplyFilter(string q)
    {
        _filtered.Clear();

        if (string.IsNullOrWhiteSpace(q))
        {
            foreach (var b in _allBranches)
                _filtered.Add(b);
            return;
        }

        // Search anywhere in name (case-insensitive, "contains")
        q = q.ToLowerInvariant();
        foreach (var b in _allBranches)
        {
            // A null Name yields null, not true, so it is skipped. For example, "Nor" becomes
            // "nor" and matches "North Side".
            if (b.Name?.ToLowerInvariant().Contains(q) == true)
                _filtered.Add(b);
        }
    }

    // Tap/Select a branch -> close and return result
    private async void OnAgencySelected(object sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection?.FirstOrDefault() is BranchesModel item)
        {
            var result = new BranchSelectedResult
            {
                BranchId = item.BranchId,
                BranchCode = item.BranchCode,
                BranchName = item.Name
            };

            await CloseAsync(result);

            // Clear selection visual if needed
            ((CollectionView)sender).SelectedItem = null;
        }
    }

    // Clear button -> reset query and show all again
    private void OnClearClicked(object sender, EventArgs e)
    {
        // Setting Text fires TextChanged, which refills the full list through ApplyFilter.
        SearchEntry.Text = string.Empty;
    }

    // Bottom Close button -> return null
    private async void OnCloseClicked(object sender, EventArgs e)
    {
        await CloseAsync(null);
    }
}
