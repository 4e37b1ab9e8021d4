/*
 * A navigation bar control that exposes a title and two colours as bindable properties and keeps
 * its main border's top margin matched to the safe-area insets and the offline state. The margin
 * is recomputed when the bar loads, whenever SafeAreaInsetsHelper raises InsetsChanged, and
 * whenever the connectivity service reports a change to IsOffline.
 */
using MobApp;
using MobApp.Models;
using MobApp.Utilities;

namespace MobApp.Controls;

public partial class CustomNavBarMenu : ContentView
{
    public static readonly BindableProperty TitleProperty =
        BindableProperty.Create(
            nameof(Title), typeof(string), typeof(CustomNavBarMenu),
            defaultValue: null, defaultBindingMode: BindingMode.OneWay);

    public static readonly BindableProperty SettingColorProperty =
        BindableProperty.Create(
            nameof(SettingColor), typeof(Color), typeof(CustomNavBarMenu),
            Color.FromArgb("#FF8A2BE2"),
            BindingMode.OneWay);

    public static readonly BindableProperty BackColorProperty =
        BindableProperty.Create(
            nameof(BackColor), typeof(Color), typeof(CustomNavBarMenu),
            Color.FromArgb("#FF350066"),
            BindingMode.OneWay);

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public Color SettingColor
    {
        get => (Color)GetValue(SettingColorProperty);
        set => SetValue(SettingColorProperty, value);
    }

    public Color BackColor
    {
        get => (Color)GetValue(BackColorProperty);
        set => SetValue(BackColorProperty, value);
    }

    public CustomNavBarMenu()
	{
		InitializeComponent();
		
		// Dinamik margin'i ayarla
		// A bar loaded again attaches to the insets event again; unsubscribing first keeps it to one
		// handler.
		Loaded += (_, _) =>
		{
			SafeAreaInsetsHelper.InsetsChanged -= OnSafeAreaInsetsChanged;
			SafeAreaInsetsHelper.InsetsChanged += OnSafeAreaInsetsChanged;
			UpdateLayoutMargins();
		};
		Unloaded += (_, _) => SafeAreaInsetsHelper.InsetsChanged -= OnSafeAreaInsetsChanged;
		// Subscribing here as well lets inset changes reach the bar before its first Loaded; the
		// unsubscribe-then-subscribe in Loaded keeps this from becoming two handlers.
		SafeAreaInsetsHelper.InsetsChanged += OnSafeAreaInsetsChanged;

		// ConnectivityService değişikliklerini dinle
		var connectivityService = App.Services?.GetService<Services.ConnectivityStateService>();
		if (connectivityService != null)
		{
			connectivityService.PropertyChanged += (_, args) =>
			{
				// Only IsOffline changes move the margin; other property notifications from the
				// service are ignored.
				if (args.PropertyName == nameof(Services.ConnectivityStateService.IsOffline))
				{
					MainThread.BeginInvokeOnMainThread(() => UpdateLayoutMargins());
				}
			};
		}
	}

	private void OnSafeAreaInsetsChanged()
	{
		// The update is queued on the main thread so Margin is set on the UI thread whatever
		// thread raised the event.
		MainThread.BeginInvokeOnMainThread(() => UpdateLayoutMargins());
	}

	private void UpdateLayoutMargins()
	{
		var connectivityService = App.Services?.GetService<Services.ConnectivityStateService>();
		// If no service is registered, the bar lays out as online.
		var isOffline = connectivityService?.IsOffline ?? false;
		var topMargin = NavBarLayoutHelper.GetNavBarTopMargin(isOffline);
		// The sides stay fixed at 10 and the bottom at 5; only the top comes from the helper.
		MainBorder.Margin = new Thickness(10, topMargin, 10, 5);
	}
}
