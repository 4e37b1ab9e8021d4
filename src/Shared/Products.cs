using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace Shared.Products;

/// <summary>
/// A catalogue product as the server sends it, plus the client-side state the app's lists bind
/// to (download flag, local cover path, resolved cover image).
/// </summary>
public class ProductsDto : INotifyPropertyChanged
{
    private int _productId;
    private string? _productName;
    private string? _productImageString;
    private bool _hasCustomImage;
    private DateTime _productRegisterDateTime;
    private long _latestPrice;
    private bool _isPurchased;
    private string? _dominantColor;
    private bool _isDownloadedLocally;
    private string? _productImageLocalPath;
    private object? _resolvedImageSource;
    private int _resolvedImageSourceSizeDip;

    public event PropertyChangedEventHandler? PropertyChanged;

    [JsonPropertyName("productId")]
    public int ProductId { get => _productId; set => Set(ref _productId, value); }

    [JsonPropertyName("productName")]
    public string? ProductName { get => _productName; set => Set(ref _productName, value); }

    /// <summary>Absolute URL of the cover image.</summary>
    [JsonPropertyName("productImageString")]
    public string? ProductImageString { get => _productImageString; set => Set(ref _productImageString, value); }

    /// <summary>False when the product uses the shared default cover.</summary>
    [JsonPropertyName("hasCustomImage")]
    public bool HasCustomImage { get => _hasCustomImage; set => Set(ref _hasCustomImage, value); }

    [JsonPropertyName("productRegisterDateTime")]
    public DateTime ProductRegisterDateTime { get => _productRegisterDateTime; set => Set(ref _productRegisterDateTime, value); }

    /// <summary>Current price in rial.</summary>
    [JsonPropertyName("latestPrice")]
    public long LatestPrice { get => _latestPrice; set => Set(ref _latestPrice, value); }

    [JsonPropertyName("isPurchased")]
    public bool IsPurchased { get => _isPurchased; set => Set(ref _isPurchased, value); }

    /// <summary>Cover accent colour as #RRGGBB or #AARRGGBB.</summary>
    [JsonPropertyName("dominantColor")]
    public string? DominantColor { get => _dominantColor; set => Set(ref _dominantColor, value); }

    [JsonPropertyName("isDownloadedLocally")]
    public bool IsDownloadedLocally { get => _isDownloadedLocally; set => Set(ref _isDownloadedLocally, value); }

    [JsonPropertyName("productImageLocalPath")]
    public string? ProductImageLocalPath { get => _productImageLocalPath; set => Set(ref _productImageLocalPath, value); }

    /// <summary>Decoded cover image (a MAUI ImageSource) held for the card; never serialised.</summary>
    [JsonIgnore]
    public object? ResolvedImageSource { get => _resolvedImageSource; set => Set(ref _resolvedImageSource, value); }

    [JsonIgnore]
    public int ResolvedImageSourceSizeDip { get => _resolvedImageSourceSizeDip; set => Set(ref _resolvedImageSourceSizeDip, value); }

    /// <summary>Sets the download flag; forceNotify raises the change even when the value is the same.</summary>
    public void SetDownloadedLocally(bool isDownloaded, bool forceNotify)
    {
        if (_isDownloadedLocally == isDownloaded)
        {
            if (forceNotify)
                OnPropertyChanged(nameof(IsDownloadedLocally));
            return;
        }

        _isDownloadedLocally = isDownloaded;
        OnPropertyChanged(nameof(IsDownloadedLocally));
    }

    /// <summary>Tells the bound card to rebuild its whole presentation (all bindings re-read).</summary>
    public void EnsureCardPresentation() => OnPropertyChanged(string.Empty);

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;
        field = value;
        OnPropertyChanged(name);
    }
}

public class PurchaseProductRequest
{
    [JsonPropertyName("productId")] public int ProductId { get; set; }
}

/// <summary>Reply of a wallet purchase; on refusal Success is false and UserCredit is the server's balance.</summary>
public class PurchaseProductResponse
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("isPurchased")] public bool IsPurchased { get; set; }
    [JsonPropertyName("userCredit")] public int UserCredit { get; set; }
    [JsonPropertyName("message")] public string Message { get; set; } = string.Empty;
}

/// <summary>GET api/Products/{id}/fileinfo.</summary>
public class ProductFileRoot
{
    [JsonPropertyName("files")] public List<ProductFileInfo> Files { get; set; } = new();
}

public class ProductFileInfo
{
    [JsonPropertyName("fileName")] public string FileName { get; set; } = string.Empty;
    [JsonPropertyName("size")] public long Size { get; set; }
}

/// <summary>GET api/Products/{id}/stream-token: a short-lived token for api/products/stream/{file}?token=.</summary>
public class StreamTokenResponse
{
    [JsonPropertyName("token")] public string? Token { get; set; }
}
