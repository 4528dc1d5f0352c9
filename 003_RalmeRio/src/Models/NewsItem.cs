namespace RalmeRio.Models;

public record NewsItem(
    string Category,
    string Tag,
    string Title,
    string Date,
    string Body,
    string? ImageUri = null,
    string? Url = null,
    string LinkLabel = "Read on the website ↗",

    // Article | Link | Welcome. Welcome is the launcher's own letter, shown as the
    // hero banner.
    NewsKind Kind = NewsKind.Link,

    string? StripUri = null,

    // The English copy of the post, as building blocks.
    IReadOnlyList<NewsBlock>? Blocks = null,

    // The same post in Thai, when the site has one. Null means the post exists only
    // in English.
    NewsArticleText? Thai = null)
{
    // Tag in capitals and the date, as shown under each header.
    public string Meta => Tag.ToUpperInvariant() + " · " + Date;

    // Month/day from YYYY-MM-DD, the way the links grid wants it.
    public string ShortDate => Date.Length >= 10 ? Date[5..7] + "/" + Date[8..10] : Date;

    public bool IsArticle => Kind == NewsKind.Article;
    /// <summary>
    /// Only articles show a footer link, and only when they carry a Url; Link items never do even
    /// with a Url.
    /// </summary>
    public bool HasFooterLink => Kind == NewsKind.Article && Url is not null;
    /// <summary>
    /// True when a Thai copy exists; TextIn returns that copy for a Thai request.
    /// </summary>
    public bool HasThai => Thai is not null;

    // An English request always gets the English text carried on the item; a Thai
    // request gets the Thai text if there is one, and otherwise the English again.
    public NewsArticleText TextIn(NewsLanguage language)
    {
        // Falls through to English for a Thai request with no translation, so Thai callers still
        // get text.
        if (language == NewsLanguage.Thai && Thai is not null)
        {
            return Thai;
        }
        // Built fresh on each call; missing Blocks become an empty list, so callers never see null
        // blocks.
        return new NewsArticleText(Tag, Title, Blocks ?? [], LinkLabel, TranslationUnderway: false);
    }

    public bool IsWelcome => Kind == NewsKind.Welcome;
    public bool IsLink => Kind == NewsKind.Link;

    // The banner drops the tag and date for Welcome items.
    public bool HasBannerCaption => Kind is not NewsKind.Welcome;
}
