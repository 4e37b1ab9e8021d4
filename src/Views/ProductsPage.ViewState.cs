/*
 * Holds the products page's bindable view state: one CurrentState value from which the IsLoading,
 * IsContent, IsEmpty and IsError flags are derived, plus the product list and the selected
 * product. Each state change notifies bindings for the state and all four flags together.
 */
using Microsoft.Maui.Graphics;
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Views;
using MobApp.Services;
using Shared.Products;
using System.Text.Json;
using System.Diagnostics;

namespace MobApp.Views;

public partial class ProductsPage : BannerContentPage
{
    private ProductsDto? _selectedProduct;
    
    // 데이터 상태 관리
    public enum ViewState
    {
        Idle,
        Loading,
        Content,
        NoData,
        Err
    }
    
    /// <summary>
    /// Starting at Idle leaves all four flags false until the first state change.
    /// </summary>
    private ViewState _currentState = ViewState.Idle;
    private bool _hasLoadedData = false;
    /// <summary>
    /// Get-only, so bindings keep the same collection instance while its items change.
    /// </summary>
    public ObservableCollection<ProductsDto> ProductsDtos { get; } = new();
    public bool IsEmpty => CurrentState == ViewState.NoData;

    public ProductsDto? SelectedProduct
    {
        get => _selectedProduct;
        set
        {
            // Reassigning the same instance raises no notification.
            if (_selectedProduct != value)
            {
                _selectedProduct = value;
                OnPropertyChanged();
            }
        }
    }
    
    public ViewState CurrentState
    {
        get => _currentState;
        // The setter is private, so only this class can change state.
        private set
        {
            if (_currentState != value)
            {
                _currentState = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsLoading));
                OnPropertyChanged(nameof(IsContent));
                OnPropertyChanged(nameof(IsEmpty));
                OnPropertyChanged(nameof(IsError));
            }
        }
    }
    
    public bool IsLoading => CurrentState == ViewState.Loading;
    public bool IsContent => CurrentState == ViewState.Content;
    public bool IsError => CurrentState == ViewState.Err;
}
