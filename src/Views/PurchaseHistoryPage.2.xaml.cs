using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.Graphics;
using MobApp.Controls;
using MobApp.ViewModels;
using MobApp.Views.MenuItems;
using Shared.Models.MongoDB;
using Shared.Services;

namespace MobApp.Views;

public partial class PurchaseHistoryPage : BannerContentPage
{
    /// <summary>
    /// Code-behind for the purchase history page; layout and bindings come from the XAML.
    /// </summary>
    public PurchaseHistoryPage()
    {
        // Must run first so XAML-declared controls exist before anything touches them.
        InitializeComponent();
    }
}
