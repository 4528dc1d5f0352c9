namespace RalmeRio.Models;

/// <summary>
/// One bullet of a list. A bullet with a link shows its label after the text, in the same line.
/// </summary>
public sealed record NewsBullet(string Text, string? LinkLabel = null, string? LinkUrl = null)
{
    public bool HasLink => LinkLabel is not null && LinkUrl is not null;

    /// <summary>
    /// The text position where the link label begins in the bullet's TextBlock: after the text and
    /// the space the view puts before the label.
    /// </summary>
    public int LinkStart => Text.Length + 1;

    public static implicit operator NewsBullet(string text) => new(text);
}
