namespace RalmeRio.Models;

/// <summary>
/// One language's rendering of an article: its tag, title, body and footer link label.
/// </summary>
public sealed record NewsArticleText(
    string Tag,
    string Title,
    IReadOnlyList<NewsBlock> Blocks,
    string LinkLabel,
    bool IsThai = false,
    bool TranslationUnderway = false)
{
    // Tag in capitals and the date, as NewsItem.Meta shows it.
    public string MetaFor(string date) => Tag.ToUpperInvariant() + " · " + date;
}
