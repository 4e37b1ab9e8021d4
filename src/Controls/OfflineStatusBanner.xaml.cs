/*
 * Banner view whose top padding can be increased by the inset from
 * SafeAreaInsetsHelper.GetTopInset.
 */
using MobApp.Utilities;

namespace MobApp.Controls;

public partial class OfflineStatusBanner : ContentView
{
	public OfflineStatusBanner()
	{
		InitializeComponent();
	}

	public void ApplyTopSafeAreaInset()
	{
		var topInset = SafeAreaInsetsHelper.GetTopInset();
		// Only the top padding gains the inset, so an inset of 24 gives top 35 while the other
		// sides stay 14 and 11.
		BannerBorder.Padding = new Thickness(14, 11 + topInset, 14, 11);
	}
}
