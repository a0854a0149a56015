namespace CydeVan.Tagging;

/// <summary>The standard structure types of PDF 1.7 (ISO 32000-1, 14.8.4) and PDF 2.0 (ISO 32000-2, 14.8.6).</summary>
public static class StructureType
{
    /// <summary>The standard structure types of PDF 1.7.</summary>
    public static IReadOnlySet<string> All { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "Document", "Part", "Art", "Sect", "Div", "BlockQuote", "Caption", "TOC", "TOCI", "Index",
        "NonStruct", "Private", "H", "H1", "H2", "H3", "H4", "H5", "H6", "P", "L", "LI", "Lbl", "LBody",
        "Table", "TR", "TH", "TD", "THead", "TBody", "TFoot", "Span", "Quote", "Note", "Reference",
        "BibEntry", "Code", "Link", "Annot", "Ruby", "RB", "RT", "RP", "Warichu", "WT", "WP",
        "Figure", "Formula", "Form",
    };

    private static readonly HashSet<string> Pdf20 = new(StringComparer.Ordinal)
    {
        "Document", "DocumentFragment", "Part", "Sect", "Div", "Aside", "NonStruct", "P", "H", "Title",
        "FENote", "Sub", "Lbl", "Span", "Em", "Strong", "Link", "Annot", "Form", "Ruby", "RB", "RT", "RP",
        "Warichu", "WT", "WP", "L", "LI", "LBody", "Table", "TR", "TH", "TD", "THead", "TBody", "TFoot",
        "Caption", "Figure", "Formula", "Artifact",
    };

    /// <summary>The heading type of a level: H1, H2, ...</summary>
    public static string Heading(int level) => "H" + level;

    /// <summary>Whether the type is in the PDF 2.0 standard structure namespace (Hn for any n ≥ 1 included).</summary>
    public static bool IsPdf20Type(string type) =>
        Pdf20.Contains(type)
        || (type.Length > 1 && type[0] == 'H' && type[1] != '0' && type.AsSpan(1).IndexOfAnyExceptInRange('0', '9') < 0);
}
