namespace MobApp.Models;

/// <summary>Google Material icon glyphs (GoogleFont style).</summary>
public static class IconFont
{
    public const string MoreHoriz = "\ue5d3";
}
