namespace MobApp.Utilities;

/// <summary>Colours of the player page's background, derived from the cover's dominant colour.</summary>
public static class PlayerColorHelper
{
    /// <summary>The solid page colour the cover gradient fades into.</summary>
    public static Color GetThemeBaseColor(bool isDark) =>
        isDark ? Color.FromArgb("#242424") : Color.FromArgb("#F2F3F7");

    /// <summary>
    /// The tint of the gradient: very dark colours are lifted in the dark theme and very light
    /// ones deepened in the light theme, so the tint stays visible against the base colour.
    /// </summary>
    public static Color GetAdaptiveGradientColor(Color dominant, bool isDark)
    {
        var luminosity = dominant.GetLuminosity();
        if (isDark && luminosity < 0.3f)
            return Color.FromHsla(dominant.GetHue(), dominant.GetSaturation(), 0.3f, dominant.Alpha);
        if (!isDark && luminosity > 0.8f)
            return Color.FromHsla(dominant.GetHue(), dominant.GetSaturation(), 0.8f, dominant.Alpha);
        return dominant;
    }

    /// <summary>Mixes from into to by amount (0 keeps from, 1 gives to).</summary>
    public static Color Blend(Color from, Color to, float amount)
    {
        amount = Math.Clamp(amount, 0f, 1f);
        return new Color(
            from.Red + (to.Red - from.Red) * amount,
            from.Green + (to.Green - from.Green) * amount,
            from.Blue + (to.Blue - from.Blue) * amount,
            from.Alpha + (to.Alpha - from.Alpha) * amount);
    }
}
