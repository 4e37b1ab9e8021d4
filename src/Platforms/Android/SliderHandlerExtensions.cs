using System;
using Android.Graphics.Drawables;
using Android.Views;
using Android.Widget;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;

namespace MobApp.Platforms.Android;

/// <summary>
/// Applies a thick track only to Sliders with StyleId="ThickPositionTrack".
/// </summary>
public static class SliderHandlerExtensions
{
    public const string ThickTrackStyleId = "ThickPositionTrack";

    /// <summary>Horizontal inset on each side of the track (dp).</summary>
    public const int HorizontalInsetDp = 12;
    /// <summary>Inactive track height (dp).</summary>
    public const int TrackHeightDp = 2;
    /// <summary>Active fill height (dp).</summary>
    public const int ProgressHeightDp = 4;

    public static void Configure()
    {
        // Hooked to both color mappings so a color change, which would otherwise restyle the
        // track, is followed by reapplying the thick track.
        SliderHandler.Mapper.AppendToMapping("MinimumTrackColor", MapThickTrack);
        SliderHandler.Mapper.AppendToMapping("MaximumTrackColor", MapThickTrack);
        // Custom key; it runs on full mapping so the track is applied when the handler first
        // connects.
        SliderHandler.Mapper.AppendToMapping("ThickPositionTrackInit", MapThickTrack);
    }

    private static void MapThickTrack(ISliderHandler handler, ISlider view)
    {
        if (view is not Microsoft.Maui.Controls.Slider slider)
        {
            return;
        }

        if (slider.StyleId != ThickTrackStyleId)
        {
            return;
        }

        if (handler.PlatformView is not SeekBar seekBar)
        {
            return;
        }

        // The track is drawn in both track colours; until they are set there is nothing to draw it
        // with, and setting them maps it again.
        if (slider.MinimumTrackColor is null || slider.MaximumTrackColor is null)
        {
            return;
        }

        ApplyThickTrack(seekBar, slider);
    }

    private static void ApplyThickTrack(SeekBar seekBar, Microsoft.Maui.Controls.Slider slider)
    {
        var density = seekBar.Resources?.DisplayMetrics?.Density ?? 1f;
        // Dp to px with rounding, e.g. 12 dp at density 2.75 gives 33.5, so 33 px; at least 1 px.
        var inset = Math.Max(1, (int)(HorizontalInsetDp * density + 0.5f));
        var trackHeight = Math.Max(1, (int)(TrackHeightDp * density + 0.5f));
        // The fill is never thinner than the track, even when rounding at low density.
        var progressHeight = Math.Max(trackHeight, (int)(ProgressHeightDp * density + 0.5f));

        seekBar.SetPadding(inset, seekBar.PaddingTop, inset, seekBar.PaddingBottom);

        var minColor = slider.MinimumTrackColor.ToPlatform();
        var maxColor = slider.MaximumTrackColor.ToPlatform();

        // Inactive track uses MaximumTrackColor (MAUI default semantics); progress uses MinimumTrackColor.
        // Backplate (inactive full width).
        var backPlate = new GradientDrawable();
        backPlate.SetShape(ShapeType.Rectangle);
        backPlate.SetColor(maxColor);
        backPlate.SetCornerRadius(trackHeight / 2f);

        // Progress (minimum/left portion).
        var progressTrack = new GradientDrawable();
        progressTrack.SetShape(ShapeType.Rectangle);
        progressTrack.SetColor(minColor);
        progressTrack.SetCornerRadius(progressHeight / 2f);

        // The clip level follows SeekBar progress, revealing the fill from the left.
        var clipProgress = new ClipDrawable(progressTrack, GravityFlags.Left, ClipDrawableOrientation.Horizontal);

        var layerList = new LayerDrawable(new Drawable[] { backPlate, clipProgress });
        // The SeekBar finds its layers by these ids; without the Progress id the fill would not
        // track the value.
        layerList.SetId(0, global::Android.Resource.Id.Background);
        layerList.SetId(1, global::Android.Resource.Id.Progress);

        layerList.SetLayerHeight(0, trackHeight);
        layerList.SetLayerGravity(0, GravityFlags.CenterVertical);

        layerList.SetLayerHeight(1, progressHeight);
        layerList.SetLayerGravity(1, GravityFlags.CenterVertical);

        seekBar.ProgressDrawable = layerList;
        // Without this the thumb cuts a gap in the track around itself.
        seekBar.SplitTrack = false;
    }
}
