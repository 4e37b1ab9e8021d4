/*
 * Holds icon-font glyph strings as constants, one outline set and one filled set, for the icon
 * view control to render. The values are font glyph code points, not readable text.
 */
namespace MobApp.Models;

/// <summary>
/// Tabler icon glyphs for <see cref="Controls.TablerIconView"/>.
/// </summary>
public static class TablerIcon
{
    // TablerIcons — outline
    public const string Home = "\ueac0";
    public const string ShoppingCart = "\ueb25";
    public const string MapPin = "\ueae8";
    public const string User = "\ueb4d";
    public const string PlayerPlay = "\ued46";
    public const string Download = "\uea96";
    public const string Disc = "\uea90";
    public const string Headphones = "\uEABD";

    // Tabler — filled
    public const string HomeFilled = "𐇗";
    public const string ShoppingCartFilled = "ﰿ";
    public const string MapPinFilled = "\uf680";
    public const string UserFilled = "ﴙ";
    /// <summary>
    /// Written as a UTF-16 surrogate pair, so this string is two chars long.
    /// </summary>
    public const string DiscFilled = "\uD800\uDC3E";
}
