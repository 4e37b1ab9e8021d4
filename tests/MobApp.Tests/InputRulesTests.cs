/*
 * Checks InputHelper's text rules: which strings count as containing a Persian letter, how Persian
 * digits become ASCII ones, and how search text is normalized so Arabic and Persian letter forms,
 * letter case and null compare alike.
 */
using MobApp.Utilities;

namespace MobApp.Tests;

public class InputRulesTests
{
    [Fact]
    public void PasswordInputRejectsPersianLettersAndTakesPersianDigits()
    {
        Assert.True(InputHelper.ContainsPersianLetter("abcد12"));
        // A zero-width non-joiner alone counts as a Persian letter, while the Persian digit in the
        // next string does not.
        Assert.True(InputHelper.ContainsPersianLetter("ab\u200Ccd"));
        Assert.False(InputHelper.ContainsPersianLetter("Abc!123۴"));
        Assert.Equal("0912345678", InputHelper.ConvertToEnglishNumbers("۰۹۱۲۳۴۵۶۷۸"));
    }

    [Fact]
    public void SearchMatchesArabicAndPersianSpellings()
    {
        // The two strings differ only in kaf and yeh (Arabic U+0643 and U+064A against Persian
        // U+06A9 and U+06CC), so equal results show both forms are folded together.
        var query = InputHelper.NormalizeForSearch("\u0643\u062A\u0627\u0628 \u0639\u0644\u064A");
        Assert.Equal(InputHelper.NormalizeForSearch("\u06A9\u062A\u0627\u0628 \u0639\u0644\u06CC"), query);
        Assert.Equal("audio", InputHelper.NormalizeForSearch("AUDIO"));
        Assert.Equal(string.Empty, InputHelper.NormalizeForSearch(null!));
    }
}
