/*
 * Builds a product card entirely in code, so no XAML is needed. The layout is rebuilt whenever
 * Mode changes, and the product bound as BindingContext supplies cover, name, price and badges
 * through bindings. Colours are not bound. They come from the theme values cached in
 * ProductCardPresentation and are pushed onto the labels by walking the visual tree. A
 * property-changed event with an empty name on the bound product re-applies them.
 */
using System.ComponentModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Shared.Products;

namespace MobApp.Utilities;

public enum ProductListItemMode
{
    List,
    Grid
}

/// <summary>
/// Product card of the products page, bound to a <see cref="ProductsDto"/>: cover, name, and the
/// price or the purchased / downloaded marks. <see cref="Mode"/> picks the list row or grid tile.
/// </summary>
public class ProductListItemView : ContentView
{
    /// <summary>
    /// Defaults to List, so the constructor builds the list row, and setting Grid later replaces
    /// the whole content.
    /// </summary>
    public static readonly BindableProperty ModeProperty =
        BindableProperty.Create(
            nameof(Mode),
            typeof(ProductListItemMode),
            typeof(ProductListItemView),
            ProductListItemMode.List,
            propertyChanged: (b, _, _) => ((ProductListItemView)b).BuildLayout());

    /// <summary>
    /// Kept so the handler can be detached from the previous product when the binding context
    /// changes.
    /// </summary>
    private ProductsDto? _product;
    private Border _card = null!;

    public ProductListItemView()
    {
        // Must run before BuildLayout, which ends in ApplyTheme and reads the cached colours.
        ProductCardPresentation.EnsureCaptured();
        BuildLayout();
    }

    public ProductListItemMode Mode
    {
        get => (ProductListItemMode)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    protected override void OnBindingContextChanged()
    {
        base.OnBindingContextChanged();

        // Without this, a view reused for another product would keep reacting to the old product's
        // events.
        if (_product != null)
            _product.PropertyChanged -= OnProductPropertyChanged;
        _product = BindingContext as ProductsDto;
        if (_product != null)
            _product.PropertyChanged += OnProductPropertyChanged;

        ApplyTheme();
    }

    private void OnProductPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An empty name is the card-presentation refresh, which also picks up a new theme.
        if (string.IsNullOrEmpty(e.PropertyName))
            ApplyTheme();
    }

    private void BuildLayout()
    {
        var grid = Mode == ProductListItemMode.Grid;
        // A 160 dp cover on grid tiles, and a 96 dp square in list rows.
        var coverSize = grid ? 160 : 96;

        // A width of -1 leaves the width unset, so in grid mode the cover stretches across the
        // tile.
        var cover = new Image { Aspect = Aspect.AspectFill, HeightRequest = coverSize, WidthRequest = grid ? -1 : coverSize };
        cover.SetBinding(Image.SourceProperty, nameof(ProductsDto.ResolvedImageSource));
        var coverFrame = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            BackgroundColor = Color.FromArgb("#2C1B42"),
            HeightRequest = coverSize,
            WidthRequest = grid ? -1 : coverSize,
            Content = cover
        };

        // StyleId is what ApplyTheme uses to choose each label's colour.
        var name = new Label { StyleId = "ProductName", FontSize = 14, FontAttributes = FontAttributes.Bold, MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation };
        name.SetBinding(Label.TextProperty, nameof(ProductsDto.ProductName));

        var price = new Label { StyleId = "ProductPrice", FontSize = 12 };
        // N0 groups thousands and drops decimals, e.g. 1500000 shows as "1,500,000 ریال" under an
        // English culture.
        price.SetBinding(Label.TextProperty, new Binding(nameof(ProductsDto.LatestPrice), stringFormat: "{0:N0} ریال"));
        // The price shows only while the product is not purchased, and the purchased badge takes
        // its place.
        price.SetBinding(IsVisibleProperty, new Binding(nameof(ProductsDto.IsPurchased), converter: new InvertBoolConverter()));

        var purchased = new Label { StyleId = "PurchasedBadge", FontSize = 12, Text = "خریداری شده" };
        purchased.SetBinding(IsVisibleProperty, nameof(ProductsDto.IsPurchased));

        var downloaded = new Label { StyleId = "DownloadedBadge", FontSize = 12, Text = "دانلود شده" };
        downloaded.SetBinding(IsVisibleProperty, nameof(ProductsDto.IsDownloadedLocally));

        var status = new HorizontalStackLayout { Spacing = 8, Children = { price, purchased, downloaded } };
        var texts = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center, Children = { name, status } };

        View body;
        if (grid)
        {
            body = new VerticalStackLayout { Spacing = 6, Children = { coverFrame, texts } };
        }
        else
        {
            var row = new Grid { ColumnSpacing = 10, ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star) } };
            row.Add(coverFrame, 0, 0);
            row.Add(texts, 1, 0);
            body = row;
        }

        _card = new Border
        {
            Padding = 8,
            Margin = grid ? new Thickness(6) : new Thickness(10, 5),
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 14 },
            Content = body
        };
        // In right-to-left flow, column 0 of the list row sits on the right, so the cover appears
        // at the right edge.
        FlowDirection = FlowDirection.RightToLeft;
        Content = _card;
        // Needed because each rebuild creates new labels with no colours set.
        ApplyTheme();
    }

    private void ApplyTheme()
    {
        // Guards calls that could arrive before the first layout exists.
        if (_card == null)
            return;

        _card.BackgroundColor = ProductCardPresentation.CardBackground;
        // The price label has no matching StyleId, so it falls through to the muted colour.
        foreach (var label in _card.GetVisualTreeDescendants().OfType<Label>())
        {
            label.TextColor = label.StyleId switch
            {
                "ProductName" => ProductCardPresentation.TitleColor,
                "PurchasedBadge" or "DownloadedBadge" => ProductCardPresentation.AccentColor,
                _ => ProductCardPresentation.MutedColor
            };
        }
    }

    /// <summary>
    /// Anything other than a boxed true, including null, converts to true. ConvertBack mirrors it.
    /// </summary>
    private sealed class InvertBoolConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => value is not true;

        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => value is not true;
    }
}
