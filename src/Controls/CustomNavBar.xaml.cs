namespace MobApp.Controls;

public partial class CustomNavBar : ContentView
{
    public static readonly BindableProperty TitleProperty =
        BindableProperty.Create(
            nameof(Title), typeof(string), typeof(CustomNavBar),
            defaultValue: null, defaultBindingMode: BindingMode.OneWay);

    public static readonly BindableProperty RightIconProperty =
        BindableProperty.Create(
            nameof(RightIcon), typeof(string), typeof(CustomNavBar),
            defaultValue: null, defaultBindingMode: BindingMode.OneWay);

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>
    /// Image file shown at the bar's right end, e.g. "settings_icon.png".
    /// </summary>
    public string RightIcon
    {
        get => (string)GetValue(RightIconProperty);
        set => SetValue(RightIconProperty, value);
    }

    public CustomNavBar()
    {
        InitializeComponent();
    }
}
