using System.Text.Json.Serialization;
using System.Windows.Input;

namespace MobApp.Models;

/// <summary>One in-app news item (GET api/AppNews/GetLatest).</summary>
public class AppNewsItem
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("imageUrl")]
    public string ImageUrl { get; set; } = string.Empty;

    /// <summary>Opened in the browser when the item is tapped; null when the item has no article.</summary>
    [JsonPropertyName("articleUrl")]
    public string? ArticleUrl { get; set; }

    [JsonIgnore]
    public ICommand? OpenCommand { get; set; }
}
