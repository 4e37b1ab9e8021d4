/*
 * Shows a square product thumbnail whose image and rounded frame follow three bindable properties.
 * Changing ImageSource updates the image and hides its bordered frame whenever the value isn't an
 * ImageSource, null included. Changing Size or CornerRadius reruns one layout pass that resizes
 * the grid, both borders and the image together. The constructor runs that pass once, so the
 * defaults take effect.
 */
using Microsoft.Maui.Controls;

namespace MobApp.Controls
{
    public partial class ProductThumbnailView : ContentView
    {
        /// <summary>
        /// OneWay binding: the control only reads this value and never writes back to the source.
        /// </summary>
        public static readonly BindableProperty ImageSourceProperty =
            BindableProperty.Create(
                nameof(ImageSource),
                typeof(ImageSource),
                typeof(ProductThumbnailView),
                default(ImageSource),
                BindingMode.OneWay,
                propertyChanged: OnImageSourceChanged);

        /// <summary>
        /// Edge length in device-independent units for the grid, both borders and the image; the
        /// default is 56.
        /// </summary>
        public static readonly BindableProperty SizeProperty =
            BindableProperty.Create(
                nameof(Size),
                typeof(double),
                typeof(ProductThumbnailView),
                56d,
                propertyChanged: OnLayoutPropertyChanged);

        public static readonly BindableProperty CornerRadiusProperty =
            BindableProperty.Create(
                nameof(CornerRadius),
                typeof(double),
                typeof(ProductThumbnailView),
                10d,
                propertyChanged: OnLayoutPropertyChanged);

        public ImageSource? ImageSource
        {
            get => (ImageSource?)GetValue(ImageSourceProperty);
            set => SetValue(ImageSourceProperty, value);
        }

        public double Size
        {
            get => (double)GetValue(SizeProperty);
            set => SetValue(SizeProperty, value);
        }

        public double CornerRadius
        {
            get => (double)GetValue(CornerRadiusProperty);
            set => SetValue(CornerRadiusProperty, value);
        }

        public ProductThumbnailView()
        {
            InitializeComponent();
            // Needs the named elements that InitializeComponent creates, and propertyChanged
            // doesn't fire for default values, so without this call the default size and corner
            // radius would never be applied.
            ApplyLayoutMetrics();
        }

        private static void OnImageSourceChanged(BindableObject bindable, object? oldValue, object? newValue)
        {
            if (bindable is not ProductThumbnailView view)
            {
                return;
            }

            view.ThumbnailImage.Source = newValue as ImageSource;
            // Setting null hides the image frame instead of showing an empty bordered box.
            view.ImageBorder.IsVisible = newValue is ImageSource;
        }

        private static void OnLayoutPropertyChanged(BindableObject bindable, object? oldValue, object? newValue)
        {
            if (bindable is ProductThumbnailView view)
            {
                view.ApplyLayoutMetrics();
            }
        }

        /// <summary>
        /// New shapes are built on each call rather than edited, so a changed radius replaces the
        /// old stroke shape. For example, Size = 80 sets every element to 80 by 80.
        /// </summary>
        private void ApplyLayoutMetrics()
        {
            RootGrid.HeightRequest = Size;
            RootGrid.WidthRequest = Size;

            var shape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = CornerRadius
            };

            PlaceholderBorder.HeightRequest = Size;
            PlaceholderBorder.WidthRequest = Size;
            PlaceholderBorder.StrokeShape = shape;

            ImageBorder.HeightRequest = Size;
            ImageBorder.WidthRequest = Size;
            ImageBorder.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = CornerRadius
            };

            ThumbnailImage.HeightRequest = Size;
            ThumbnailImage.WidthRequest = Size;
        }
    }
}
