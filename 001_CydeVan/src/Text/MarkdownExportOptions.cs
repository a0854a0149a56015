namespace CydeVan.Text;

/// <summary>
/// Controls markdown output behavior.
/// </summary>
public sealed class MarkdownExportOptions
{
    /// <summary>
    /// When <c>true</c> join hyphenated line-breaks: a word split by a <c>-</c>
    /// at the end of a line is joined without a hyphen (e.g. <c>"exam-\nple"</c> → <c>"example"</c>).
    /// Defaults to <c>true</c>.
    /// </summary>
    public bool JoinHyphenatedWords { get; set; } = true;

    /// <summary>
    /// When <c>true</c>, join soft line-wraps within a paragraph (single spaces instead of newlines).
    /// Defaults to <c>true</c>.
    /// </summary>
    public bool JoinBrokenParagraphs { get; set; } = true;

    /// <summary>
    /// When <c>true</c>, emit headers and footers as paragraphs; when <c>false</c>, drop them.
    /// Defaults to <c>false</c>.
    /// </summary>
    public bool IncludeHeadersAndFooters { get; set; } = false;

    /// <summary>
    /// Separator text inserted between pages.
    /// </summary>
    public string PageSeparator { get; set; }
}
