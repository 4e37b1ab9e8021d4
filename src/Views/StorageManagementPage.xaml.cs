/*
 * Binds the storage management page to its view model. Appearing starts a load without awaiting
 * it, disappearing cancels background loads, and popping the page detaches the view model from its
 * events. The delete button passes the page itself to the view model for the confirmation.
 */
using MobApp.Services;
using MobApp.ViewModels;
using Microsoft.Maui.Controls;

namespace MobApp.Views;

public partial class StorageManagementPage : BannerContentPage
{
    private readonly StorageManagementViewModel _viewModel;

    public StorageManagementPage(StorageManagementViewModel viewModel, ConnectivityStateService connectivityState) : base(connectivityState)
    {
        InitializeComponent();
        _viewModel = viewModel;
        BindingContext = viewModel;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The task is discarded, so OnAppearing returns at once and an exception from the load is
        // not observed here.
        _ = _viewModel.LoadAsync();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _viewModel.CancelBackgroundLoads();
    }

    protected override void OnNavigatedFrom(NavigatedFromEventArgs args)
    {
        base.OnNavigatedFrom(args);
        // Once the page leaves the stack its view model stops listening to playback and download
        // events.
        if (args.NavigationType == NavigationType.Pop)
            _viewModel.Detach();
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        await _viewModel.ConfirmAndDeleteSelectedAsync(this);
    }
}
