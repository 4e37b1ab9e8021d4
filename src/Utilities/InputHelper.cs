using System.Linq;
using System.Text;

namespace MobApp.Utilities;

public static class InputHelper
{
    /// <summary>
    /// تبدیل اعداد فارسی به انگلیسی
    /// </summary>
    public static string ConvertToEnglishNumbers(string input)
    {
        // Only the ten characters listed are mapped, and a null input throws, unlike
        // RemovePersianLetters.
        return input
            .Replace("۰", "0")
            .Replace("۱", "1")
            .Replace("۲", "2")
            .Replace("۳", "3")
            .Replace("۴", "4")
            .Replace("۵", "5")
            .Replace("۶", "6")
            .Replace("۷", "7")
            .Replace("۸", "8")
            .Replace("۹", "9");
    }

    /// <summary>
    /// حذف حروف فارسی و عربی از ورودی.
    /// </summary>
    public static string RemovePersianLetters(string input)
    {
        if (string.IsNullOrEmpty(input))
            return input;

        // Spaces are dropped along with everything else not listed. char.IsDigit is true for
        // Persian digits as well, so those survive this filter.
        return new string(input
            .Where(c =>
                (c >= 'a' && c <= 'z') ||
                (c >= 'A' && c <= 'Z') ||
                char.IsDigit(c) ||
                IsAllowedSymbol(c)
            )
            .ToArray());
    }

    /// <summary>
    /// بررسی مجاز بودن یک نماد
    /// </summary>
    private static bool IsAllowedSymbol(char c)
    {
        string allowedSymbols = "!@#$%^&*()_-+=[]{}<>?/\\|~`.";
        return allowedSymbols.Contains(c);
    }

    /// <summary>
    /// Detects Farsi/Arabic letters and the zero-width non-joiner.
    /// </summary>
    public static bool ContainsPersianLetter(string input)
    {
        // Arabic-Indic digits also fall inside the Alef-to-Yeh range, so they count as a match. A
        // null input throws.
        foreach (var c in input)
        {
            // Letters from Alef to Persian Yeh, and ZWNJ.
            if ((c >= '\u0627' && c <= '\u06CC') ||
                c == '\u200C')
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Normalizes Arabic Yeh/Kaf variants to their Persian forms for reliable search.
    /// </summary>
    public static string NormalizeForSearch(string input)
    {
        if (string.IsNullOrEmpty(input))
            return string.Empty;

        var normalized = new StringBuilder(input.Length);
        foreach (var ch in input)
        {
            switch (ch)
            {
                // Yeh variants
                case '\u064A': // Arabic Yeh
                // The hamza form also becomes plain Persian Yeh, so the two match in search.
                case '\u0626': // Yeh with Hamza
                    normalized.Append('\u06CC');
                    break;

                // Kaf variants
                case '\u0643': // Arabic Kaf
                    normalized.Append('\u06A9');
                    break;

                default:
                    normalized.Append(ch);
                    break;
            }
        }

        // Lowercasing runs after the Yeh/Kaf mapping and changes only cased letters, such as Latin
        // ones.
        return normalized
            .ToString()
            .ToLowerInvariant();
    }

}
