using Microsoft.Maui.Graphics;
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Views;
using CommunityToolkit.Maui.Alerts;
using MobApp.Services;
using Shared.Products;
using System.Text.Json;
using CommunityToolkit.Maui.Storage;
using System.Diagnostics;

namespace MobApp.Views;

public partial class ProductsPage : BannerContentPage
{
    private ProductsDto? _selectedProduct;
    
    // 데이터 상태 관리
    public enum ViewState
    {
        /// <summary>
        /// Idle is the state before the first load. Err is entered only when loading throws.
        /// </summary>
        Idle,
        Loading,
        Content,
        NoData,
        Err
    }
    
    private ViewState _currentState = ViewState.Idle;
    private bool _hasLoadedData = false;

    public ProductsPage(IBannerService bannerService) : base(bannerService)
    {
        InitializeComponent();
        BindingContext = this;
        // The page starts with no selection until products load.
        SelectedProduct = null;
    }

    // 제품 목록 로드 (서버 API 호출)
    private async Task LoadProducts()
    {
        // Once a non-empty list has loaded, every later call returns after a half-second delay and
        // never hits the server again. This applies to the retry button too.
        if (_hasLoadedData)
        {
            await System.Threading.Tasks.Task.Delay(500);
            return;
        }

        try
        {
            CurrentState = ViewState.Loading;
            
            var response = await ApiService.GetAsync<MobProductResponse>(Keys.ProductPaths);

            var products = response?.Products;
            // A null response or a null product list becomes an empty sequence, which ends in the
            // NoData state instead of an exception.
            IEnumerable<ProductsDto> list = products ?? Enumerable.Empty<ProductsDto>();

            // The list is cleared before adding, so a repeated load replaces the items instead of
            // appending to them.
            ProductsDtos.Clear();
            foreach (var product in list)
            {
                // ImageSource 미리 설정
                product.ResolvedImageSource = product.ImageUrlKind switch
                {
                    ImageUrlKinds.Url => product.ImageUrl,
                    ImageUrlKinds.Base64 => string.IsNullOrWhiteSpace(product.ImageBase64Payload)
                        ? "images.png"
                        : Microsoft.Maui.Controls.ImageSource.FromStream(
                            () => new MemoryStream(Convert.FromBase64String(product.ImageBase64Payload))),
                    _ => "images.png"
                };
                
                ProductsDtos.Add(product);
            }
            
            if (ProductsDtos.Count == 0)
            {
                CurrentState = ViewState.NoData;
            }
            else
            {
                CurrentState = ViewState.Content;
                // The loaded flag is set only for a non-empty list. An empty result therefore
                // loads again on the next OnAppearing.
                _hasLoadedData = true;
            }

            // Picks the first product, or null when the list is empty. This only sets the
            // selection; the card highlight and detail card are applied only by a tap.
            SelectedProduct = ProductsDtos.FirstOrDefault();
        }
        catch (Exception error)
        {
            Debug.WriteLine($"[Prod-Load] {error}");
            CurrentState = ViewState.Err;
            // Leaving the flag false after a failure lets both OnAppearing and the retry button
            // fetch the list again.
            _hasLoadedData = false;
        }
    }

    // 재시도 버튼 클릭
    private async void OnRetryClicked(object? sender, EventArgs e)
    {
        await LoadProducts();
    }

    private async void OnProductTapped(object? sender, EventArgs e)
    {
        if (sender is StackLayout layout && layout.BindingContext is ProductsDto product)
        {
            // The previous card's highlight must be cleared before SelectedProduct is reassigned
            // below, because after that the old product can no longer be reached.
            if (SelectedProduct != null && SelectedProduct != product)
            {
                SelectedProduct.CardStroke = null;
                SelectedProduct.CoverOpacity = 0;
            }

            // 상품 기본값 전부 리셋
            product.CardStroke = null;
            product.CoverOpacity = 0;

            // The setter raises PropertyChanged only when a different product is tapped. Tapping
            // the same card again still restyles it and reloads the detail card.
            SelectedProduct = product;

            // 조회상품의 기본 세팅
            layout.BackgroundColor = Color.FromArgb("#EFEFEF");
            layout.Shadow = null;

            // Stroke and price background depend only on the product code. Unknown codes fall back
            // to black and white.
            ProductCardView.Border.Stroke = ResoluteStrokeColor(product.ProductCode);
            ProductCardView.Border.StrokeThickness = 3;
            ProductCardView.PriceDisplayContainer.BackgroundColor = ResoluteCardColor(product.ProductCode);

            // Fade 클릭시 등장
            product.CoverOpacity = 0.9;

            // 상품카드 페이드인아웃
            await ProductCardView.FadeTo(0.7, 120);

            // 상품카드 데이터 리셋
            if (product.NextAvailableDateDisplay is not null && product.RegisterDateDisplay is not null)
            {
                // The detail text is refreshed only when both date strings are present. Otherwise
                // the name, price and badge from the previous selection stay on the card. Parsing
                // uses the current culture and throws on a malformed date.
                DateTime nextDate = DateTime.Parse(product.NextAvailableDateDisplay);
                DateTime registerDate = DateTime.Parse(product.RegisterDateDisplay);

                ProductBadge.Text = $"예약 {registerDate.ToString("yyyy년MM월dd일")} -> {nextDate.ToString("yyyy년MM월dd일")}";

                ProductCardView.ProductName = product.ProductName;
                ProductCardView.IsPurchased = product.IsPurchased;

                ProductCardView.Badge.Text = $"예약 {registerDate.ToString("yyyy년MM월dd일")} -> {nextDate.ToString("yyyy년MM월dd일")}";

                ProductCardView.Badge.TextColor = ResoluteBadgeColor(product.ProductCode, product.IsPurchased);
                ProductCardView.BadgeBorder.Stroke = ResoluteBadgeColor(product.ProductCode, product.IsPurchased);

                ProductCardView.ShowPrice = product.ShowPrice;
                ProductCardView.PriceDisplay = product.PriceDisplay;

                ProductCardView.PriceDisplayLabel.TextColor = ResoluteStrokeColor(product.ProductCode);
            }

            // The resolved image goes to exactly one of the card's three media slots, chosen by
            // the cover kind. Any unknown kind is treated as a still image.
            switch (product.CoverImageKind)
            {
                case CoverImageKinds.Gif:
                    ProductCardView.Card.GifSource = product.ResolvedImageSource;
                    break;

                case CoverImageKinds.Video:
                    ProductCardView.Card.VideoSource = product.ResolvedImageSource;
                    break;

                default:
                    ProductCardView.Card.ImageSource = product.ResolvedImageSource;
                    break;
            }

            // 상품카드 페이드아웃인
            ProductCardView.FadeTo(1, 120);
        }
    }

    private async void OnActionClicked(object? sender, EventArgs e)
    {
        if (SelectedProduct == null)
        {
            await Toast.Make("선택된 제품이 없습니다.", ToastDuration.Short).Show();
            return;
        }

        // A purchased product is saved to the store; any other product starts a purchase.
        if (SelectedProduct.IsPurchased)
        {
            await SaveMouthStore();
        }
        else
        {
            await PurchaseProduct(SelectedProduct);
        }
    }

    private async Task SaveMouthStore()
    {
        try
        {
            // A missing stored id becomes an empty string, so it takes the same login-missing path
            // as a blank id.
            string userId = await SecureStorage.GetAsync("UserId") ?? "";

            if (string.IsNullOrWhiteSpace(userId))
            {
                await Toast.Make("로그인 정보가 없습니다.").Show();
            }
            else
            {
                // SelectedProduct is non-null here because OnActionClicked returns early when
                // nothing is selected.
                SaveMouthStoreProductRequest saveMouthStoreRequest = new()
                {
                    CardStroke = SelectedProduct!.CardStroke,
                    CardStrokeThickness = SelectedProduct!.CardStrokeThickness,
                    CoverImageKind = SelectedProduct!.CoverImageKind,
                    CoverOpacity = SelectedProduct!.CoverOpacity,
                    ImageUrl = SelectedProduct!.ImageUrl,
                    ProductCode = SelectedProduct!.ProductCode,
                    ProductDescription = SelectedProduct!.ProductDescription,
                    ProductName = SelectedProduct!.ProductName,
                    ResolvedImageSource = SelectedProduct!.ResolvedImageSource,
                    UserId = userId,
                    Message = string.Empty
                };

                SaveMouthStoreProductResponse saveMouthStoreResponse = await ApiService.PostAsync<SaveMouthStoreProductResponse>(Keys.SaveMouthStoreProductPaths, saveMouthStoreRequest);
                
                if (saveMouthStoreResponse.Finished)
                {
                    await Toast.Make(saveMouthStoreResponse.Message, ToastDuration.Short).Show();
                }
                else
                {
                    await Toast.Make(saveMouthStoreResponse.Message, ToastDuration.Short).Show();
                }
            }
        }
        catch (Exception error)
        {
            Debug.WriteLine($"[SaveMouthStore-Error] Err:{error}");
            await Toast.Make("오류발생. 다시 시도해주세요.").Show();
        }
    }

    private async Task PurchaseProduct(ProductsDto product)
    {
        try
        {
            var dbUserId = await SecureStorage.GetAsync("UserId");

            if (string.IsNullOrWhiteSpace(dbUserId))
            {
                await Toast.Make("로그인이 필요합니다.", ToastDuration.Short).Show();

                return;
            }

            // The stored id must parse as an int. If it does not, it is blanked so that later
            // actions report that login is required.
            if (int.TryParse(dbUserId, out _) == false)
            {
                await SecureStorage.SetAsync("UserId", "");
                await Toast.Make("로그인정보를 확인해주세요.", ToastDuration.Short).Show();

                return;
            }

            // Zero and negative ids are rejected and blanked the same way as ids that do not
            // parse.
            if (int.Parse(dbUserId) < 1)
            {
                await SecureStorage.SetAsync("UserId", "");
                await Toast.Make("로그인정보를 확인해주세요.", ToastDuration.Short).Show();

                return;
            }

            if (!string.IsNullOrWhiteSpace(dbUserId))
            {
                PurchaseRequest purchaseRequest = new()
                {
                    ProductCode = product.ProductCode,
                    UserId = dbUserId,
                    Message = string.Empty
                };

                // IsBusy is raised only after validation passes, but the finally block resets it
                // on every path.
                IsBusy = true;

                var response = await ApiService.PostAsync<PurchaseResponse>(Keys.PurchasePaths, purchaseRequest);

                if (response.Finished)
                {
                    await Toast.Make("이용권 결제가 완료되었습니다.", ToastDuration.Short).Show();

                    // Hiding the price and clearing its text makes a purchased product show no
                    // price in the list.
                    product.IsPurchased = true;
                    product.BadgeText = response.BadgeText;
                    product.BadgeForeground = response.BadgeForeground;
                    product.ShowPrice = false;
                    product.PriceDisplay = string.Empty;
                    product.ActionIcon = response.ActionIcon;
                    
                    // When the server sends a foreground, it is replaced with the locally computed
                    // badge colour, using the IsPurchased value from the response.
                    if (response.BadgeForeground is not null)
                        product.BadgeForeground = ResoluteBadgeColor(product.ProductCode, response.IsPurchased);

                    if (response.NextAvailableDateDisplay is not null)
                        product.NextAvailableDateDisplay = response.NextAvailableDateDisplay;

                    if (response.RegisterDateDisplay is not null)
                        product.RegisterDateDisplay = response.RegisterDateDisplay;

                    // The product is removed and reinserted at the same index. The collection then
                    // raises change notifications, so the list item is rendered again with its new
                    // purchased state.
                    var index = ProductsDtos.IndexOf(product);

                    ProductsDtos.RemoveAt(index);
                    ProductsDtos.Insert(index, product);
                }
                else
                    await Toast.Make("결제가 실패하였습니다.", ToastDuration.Short).Show();
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"[Payment] Err: {ex.Message}");
            await Toast.Make("오류가 발생했습니다.", ToastDuration.Short).Show();
        }
        finally
        {
            IsBusy = false;
        }
    }

    public ObservableCollection<ProductsDto> ProductsDtos { get; } = new();
    public bool IsEmpty => CurrentState == ViewState.NoData;

    public ProductsDto? SelectedProduct
    {
        get => _selectedProduct;
        set
        {
            // Notifications fire only on a real change, so assigning the same product again does
            // not notify bindings.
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
        private set
        {
            if (_currentState != value)
            {
                _currentState = value;
                OnPropertyChanged();
                // The four derived flags are read from CurrentState, so they are all notified
                // whenever the state changes.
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

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // ✅ Views 목록 반영(배너 수정 즉시 반영)
        await base.RefreshCurrentViewBannerAsync();

        // ✅ 완료/해제 시 숨김(수정 중에는 hold로 유지)
        await base.EnsureReservationBannerVisibilityAsync();

        // After the first successful load, returning to the page restores the Content state
        // without a new request.
        if (!_hasLoadedData)
            await LoadProducts();
        else
        {
            CurrentState = ViewState.Content;
        }
    }

    // 프로덕트 코드에 따라 카드 테두리 색상을 결정
    private Color ResoluteStrokeColor(in string productCode)
        => productCode switch
        {
            ProductCodes.Basic => Color.FromArgb("#D2691E"),
            ProductCodes.Std => Color.FromArgb("#00FFFF"),
            ProductCodes.Prem => Color.FromArgb("#FFD700"),
            _ => Colors.Black
        };

    // 프로덕트 코드에 따라 프라이스뷰 배경을 구분
    private Color ResoluteCardColor(in string productCode)
        => productCode switch
        {
            ProductCodes.Basic => Color.FromArgb("#FFF5E1"),
            ProductCodes.Std => Color.FromArgb("#E1F5FF"),
            ProductCodes.Prem => Color.FromArgb("#FFFDE1"),
            _ => Colors.White
        };

    // 프로덕트 코드와 구매여부에 따라 뱃지 텍스트 색상을 구분
    private Color ResoluteBadgeColor(in string productCode, in bool isPurchased)
    {
        // A purchased product shows a black badge. Otherwise the badge uses the same colour as the
        // card stroke for its code.
        return isPurchased
            ? Colors.Black
            : ResoluteStrokeColor(productCode);
    }

    private async void OnImageButtonTapped(object? sender, EventArgs e)
    {
        if (sender is Image image)
        {
            await Shell.Current.ShowPopupAsync(new SmallImagePopup());
        }
    }
}
