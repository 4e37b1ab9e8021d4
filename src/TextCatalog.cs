namespace MobApp;

/// <summary>Fixed interface texts the XAML reads through x:Static.</summary>
public static class TextCatalog
{
    public const string Search = "جستجو";
    public const string TabNewest = "جدیدترین";
    public const string Purchased = "خریداری‌شده";
    public const string Downloaded = "دانلودشده";
}
