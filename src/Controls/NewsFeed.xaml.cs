/*
 * Shows the home view model's app news in a carousel and advances it every eight seconds while
 * there are at least two items. A binding-context change moves the PropertyChanged subscription to
 * the new view model. Each IsNewsReady change rebuilds the items, resets the carousel to the first
 * one, and starts or stops the timer. A position change that the timer did not cause restarts the
 * timer.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using MobApp.Models;
using MobApp.ViewModels;
using System.ComponentModel;

namespace MobApp.Controls;

public partial class NewsFeed : ContentView
{
	private readonly List<AppNewsItem> _carouselItems = [];
	private IDispatcherTimer? _slideTimer;
	/// <summary>
	/// Set by SetAutoSlideEnabled; while it is false, reloads and swipes cannot restart the timer.
	/// </summary>
	private bool _autoSlideAllowed = true;
	/// <summary>
	/// Set just before a timer-driven Position change, so the PositionChanged handler can tell that
	/// change from a swipe and skip the restart.
	/// </summary>
	private bool _isAutoAdvancing;
	private HomePageViewModel? _viewModel;

	public NewsFeed()
	{
		InitializeComponent();
		BindingContextChanged += OnBindingContextChanged;
		Unloaded += (_, _) => StopAutoSlide();
	}

	private void OnBindingContextChanged(object? sender, EventArgs e)
	{
		// Unsubscribes from the previous view model so a replaced context no longer triggers
		// reloads.
		if (_viewModel != null)
		{
			_viewModel.PropertyChanged -= OnViewModelPropertyChanged;
		}

		_viewModel = BindingContext as HomePageViewModel;

		if (_viewModel != null)
		{
			_viewModel.PropertyChanged += OnViewModelPropertyChanged;
		}

		ReloadCarouselItems();
	}

	private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(HomePageViewModel.IsNewsReady))
		{
			ReloadCarouselItems();
		}
	}

	private void ReloadCarouselItems()
	{
		_carouselItems.Clear();

		if (_viewModel is not { IsNewsReady: true })
		{
			return;
		}

		var newsItems = _viewModel.AppNews;
		if (newsItems.Count == 0)
		{
			return;
		}

		// فقط همین اخبار (خبرهای داخلی اپ) نمایش داده می‌شوند.
		_carouselItems.AddRange(newsItems);

		var canLoop = _carouselItems.Count > 1;
		// A copy is assigned, since the same list raises no change and the carousel would keep its
		// old items.
		NewsCarousel.ItemsSource = _carouselItems.ToList();
		NewsCarousel.Loop = canLoop;
		NewsCarousel.IsSwipeEnabled = canLoop;
		NewsCarousel.Position = 0;

		if (canLoop)
		{
			StartAutoSlide();
		}
		else
		{
			StopAutoSlide();
		}
	}

	public void SetAutoSlideEnabled(bool enabled)
	{
		_autoSlideAllowed = enabled;
		if (enabled)
		{
			StartAutoSlide();
		}
		else
		{
			StopAutoSlide();
		}
	}

	#region Auto Slide Methods

	private void StartAutoSlide()
	{
		// Stopping first keeps at most one timer alive, so each start resets the countdown instead
		// of adding ticks.
		StopAutoSlide();

		if (!_autoSlideAllowed)
		{
			return;
		}

		if (_carouselItems.Count <= 1)
		{
			return;
		}

		var dispatcher = Application.Current?.Dispatcher;
		if (dispatcher == null)
		{
			return;
		}

		_slideTimer = dispatcher.CreateTimer();
		_slideTimer.Interval = TimeSpan.FromSeconds(8);
		_slideTimer.IsRepeating = true;
		_slideTimer.Tick += OnSlideTimerTick;
		_slideTimer.Start();
	}

	private void StopAutoSlide()
	{
		if (_slideTimer == null)
		{
			return;
		}

		_slideTimer.Stop();
		_slideTimer.Tick -= OnSlideTimerTick;
		_slideTimer = null;
	}

	private void OnSlideTimerTick(object? sender, EventArgs e)
	{
		if (_carouselItems.Count <= 1)
		{
			return;
		}

		_isAutoAdvancing = true;
		try
		{
			// Wraps to the start: with 3 items, position 2 becomes (2+1)%3 = 0.
			NewsCarousel.Position = (NewsCarousel.Position + 1) % _carouselItems.Count;
		}
		catch
		{
			_isAutoAdvancing = false;
		}
	}

	private void OnNewsCarouselPositionChanged(object? sender, PositionChangedEventArgs e)
	{
		if (_isAutoAdvancing)
		{
			// Cleared here so only the next change counts as timer-driven.
			_isAutoAdvancing = false;
			return;
		}

		StartAutoSlide();
	}


	#endregion
}
