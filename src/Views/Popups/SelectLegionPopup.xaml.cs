/*
 * Shows a grid of legion numbers 1 to 32, and tapping a tile flashes it purple, pulses its scale,
 * then closes the popup with that number as the result.
 */
using CommunityToolkit.Maui.Views;
using MobApp.Models;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls;

namespace MobApp.Views.Popups;

public partial class SelectLegionPopup : Popup<LegionSelectionResult>
{
	public SelectLegionPopup()
	{
		InitializeComponent();
		// Each tile's label shows one of these integers, which the tap handler parses back.
		LegionGrid.ItemsSource = Enumerable.Range(1, 32).ToList();
	}

	private async void OnFrameTapped(object sender, TappedEventArgs e)
	{
		if (sender is not Border btn) return;
		if (btn.Content is not Label lbl) return;

		// The label text must parse as an integer, as the bound numbers do.
		int number = int.Parse(lbl.Text);
		var originalColor = btn.BackgroundColor;

		// ✅ افکت کلیک → بنفش موقت
		btn.BackgroundColor = Color.FromArgb("#8A2BE2");
		await btn.ScaleTo(0.9, 80, Easing.CubicOut);
		await btn.ScaleTo(1.0, 80, Easing.CubicIn);
		// The short pause keeps the purple visible before the color is restored.
		await Task.Delay(80);
		btn.BackgroundColor = originalColor;

		// Ends the popup, handing the tapped number to whoever awaits its result.
		await CloseAsync(new LegionSelectionResult { LegionNumber = number });
	}
}
