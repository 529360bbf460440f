namespace LorraVan;

/// <summary>news.json junto al manifiesto.</summary>
public sealed class NewsFeed
{
    /// <summary>The page with all the news.</summary>
    public string? Url { get; set; }

    public List<NewsItem> Items { get; set => field = value ?? []; } = [];
}

public sealed class NewsItem
{
    public string Title { get; set; } = "";
    public DateTime? Date { get; set; }
    public string? Url { get; set; }
}
