/*
 * Branches tab page. The first appearance loads the branch list anonymously into a bound
 * collection. A tapped branch triggers a second fetch for that branch and shows the result in a
 * popup. Two flags stop a second list load or detail fetch from starting while one is still
 * awaited. Layout insets are re-applied on each appearance and whenever the safe-area insets
 * change.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using MobApp.Controls;
using MobApp.Services;
using MobApp.Utilities;
using Shared.Branches;

namespace MobApp.Views;

/// <summary>
/// Branches tab: the list from api/Branches; a tapped branch opens its details (call, directions)
/// from api/Branches/{id}.
/// </summary>
public partial class BranchesPage : BannerContentPage
{
    private readonly ApiService _apiService;
    /// <summary>
    /// Bound once in the constructor and refilled in place, so the CollectionView never needs a new
    /// ItemsSource.
    /// </summary>
    private readonly ObservableCollection<BranchesModel> _branches = new();
    private bool _isLoading;
    private bool _isOpeningDetail;

    public BranchesPage(ApiService apiService, ConnectivityStateService connectivityState)
        : base(connectivityState)
    {
        InitializeComponent();

        _apiService = apiService;
        BranchesCollection.ItemsSource = _branches;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        PageLayoutHelper.ApplyThemePageBackground(this, Root);
        // Re-applied on each appearance as well, since insets or the offline state may have
        // changed while the page was hidden.
        UpdatePageLayoutInsets();

        // The list is fetched once; a failed load is retried the next time the tab appears.
        if (_branches.Count == 0)
            await LoadBranchesAsync();
    }

    protected override void OnSafeAreaInsetsChanged()
    {
        UpdatePageLayoutInsets();
    }

    private void UpdatePageLayoutInsets()
    {
        PageLayoutHelper.ApplyScrollEndSpacer(ScrollEndSpacer);
        PageLayoutHelper.ApplyTabBarFadeOverlay(TabBarFade);
        PageLayoutHelper.ApplyFloatingTabBarMargin(TabBar);
    }

    private async Task LoadBranchesAsync()
    {
        // OnAppearing can fire again while an earlier load is still awaiting the request.
        if (_isLoading)
            return;

        _isLoading = true;
        StatusLabel.IsVisible = false;
        LoadingIndicator.IsVisible = true;
        LoadingIndicator.IsRunning = true;
        try
        {
            // The list rows carry the same lower-case JSON names as BranchesModel.
            ApiGetResult<List<BranchesModel>> res = await _apiService.TryGetAsync<List<BranchesModel>>(
                "api/Branches",
                showErrors: false,
                CancellationToken.None,
                ApiService.ApiAuthMode.Anonymous);
            // A success without data counts as a failure, and the list keeps whatever it held
            // before.
            if (res.Outcome != ApiCallOutcome.Success || res.Data == null)
            {
                StatusLabel.Text = ApiErrorMessages.FromOutcomeForDisplay(res.Outcome);
                StatusLabel.IsVisible = true;
                return;
            }

            // Cleared only after a successful response, so a failed retry does not wipe earlier
            // rows.
            _branches.Clear();
            foreach (var branch in res.Data.OrderBy(b => b.branchName))
                _branches.Add(branch);

            // An empty but successful response gets its own message, separate from the error text.
            if (_branches.Count == 0)
            {
                StatusLabel.Text = "نمایندگی‌ای برای نمایش وجود ندارد";
                StatusLabel.IsVisible = true;
            }
        }
        finally
        {
            // Runs on failure returns and exceptions too, so the spinner never stays on and later
            // loads are not blocked.
            LoadingIndicator.IsRunning = false;
            LoadingIndicator.IsVisible = false;
            _isLoading = false;
        }
    }

    private async void OnBranchSelected(object sender, SelectionChangedEventArgs e)
    {
        // Clearing the selection below raises this event again with nothing selected, and this
        // check ignores that call.
        if (e.CurrentSelection.FirstOrDefault() is not BranchesModel branch)
            return;

        // Cleared so tapping the same branch again raises the selection once more.
        BranchesCollection.SelectedItem = null;
        // Ignores taps made while a detail request or its popup is still being awaited.
        if (_isOpeningDetail)
            return;

        _isOpeningDetail = true;
        try
        {
            ApiGetResult<BranchDetail> res = await _apiService.TryGetAsync<BranchDetail>(
                $"api/Branches/{branch.branchId}",
                showErrors: false,
                CancellationToken.None,
                ApiService.ApiAuthMode.Anonymous);
            if (res.Outcome != ApiCallOutcome.Success || res.Data == null)
            {
                // Failures show a brief 2.5-second notice instead of the popup.
                await TopSnackbar.Show(ApiErrorMessages.FromOutcomeForDisplay(res.Outcome), 2500, LayoutOptions.Center);
                return;
            }

            // The flag stays set while this call is awaited.
            await this.ShowPopupAsync(new BranchDetailPopup(res.Data), new PopupOptions { PageOverlayColor = Colors.Black.WithAlpha(0.7f) });
        }
        finally
        {
            _isOpeningDetail = false;
        }
    }
}
