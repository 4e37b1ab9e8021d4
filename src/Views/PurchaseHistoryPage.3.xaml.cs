namespace MobApp.Views;

using BackendAPI;
using MobApp.BannerManagement;
using MobApp.Models;
using MobApp.ViewModels;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class PurchaseHistoryPage : BannerContentPage
{
    public PurchaseHistoryPage()
    {
        InitializeComponent();

        // Create the view model and attach it to the page
        var viewModel = new ViewModels.TransactionHistoryViewModel(this);
        // The view model receives this page before binding.
        BindingContext = viewModel;
        
        // Load data when the page appears
        this.Appearing += async (sender, e) =>
        {
            // Runs on every Appearing event, so history reloads each time the page is shown,
            // including returning from another page, not just on first creation.
            await viewModel.LoadTransactionHistoryAsync();
        };
    }
}
