namespace RalmeRio.Models;

/// <summary>
/// One building block of an article's body; the view picks a template by its kind.
/// </summary>
public abstract record NewsBlock;

/// <summary>
/// A paragraph. The lead is a second line shown with it, and bold sets the whole paragraph in bold.
/// </summary>
public sealed record NewsParagraph : NewsBlock
{
    public NewsParagraph(string text, string? lead = null, bool bold = false)
    {
        Text = text;
        Lead = lead;
        Bold = bold;
    }

    public string Text { get; }

    public string? Lead { get; }

    public bool Bold { get; }

    public bool HasLead => Lead is not null;
}

public sealed record NewsHeading(string Text) : NewsBlock;

/// <summary>
/// Items written as plain strings become bullets without a link.
/// </summary>
public sealed record NewsBulletList(IReadOnlyList<NewsBullet> Items) : NewsBlock;
