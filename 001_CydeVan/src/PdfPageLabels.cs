using CydeVan.Objects;

namespace CydeVan;

/// <summary>
/// The document's page labels (the catalog's /PageLabels number tree, ISO 32000-1 12.4.2): each range
/// starting at a page index has a numbering style (/S: D, R, r, A, a), a prefix (/P) and a first number (/St).
/// </summary>
public sealed class PdfPageLabels
{
    private readonly PdfDocument _document;

    internal PdfPageLabels(PdfDocument document) => _document = document;

    /// <summary>The label of a page (one-based number), or null without labels or for a page that does not exist.</summary>
    public string? GetLabel(int pageNumber)
    {
        if (pageNumber < 1 || pageNumber > _document.PageCount) return null;
        if (_document.Catalog.GetDictionary(PdfName.Get("PageLabels")) is not { } root) return null;
        var ranges = new List<(int Start, PdfDictionary Label)>();
        Collect(root, ranges, new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance), 0);
        int index = pageNumber - 1;
        (int Start, PdfDictionary Label)? range = null;
        foreach (var r in ranges)
            if (r.Start <= index && (range is null || r.Start >= range.Value.Start)) range = r;
        if (range is not { } found) return null;
        var label = found.Label;
        int number = label.GetInt(PdfName.Get("St"), 1) + index - found.Start;
        string prefix = label.GetText(PdfName.P) ?? "";
        return prefix + (label.GetName(PdfName.S)?.Value switch
        {
            "D" => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "R" => Layout.ListElement.Roman(number),
            "r" => Layout.ListElement.Roman(number).ToLowerInvariant(),
            "A" => Letters(number),
            "a" => Letters(number).ToLowerInvariant(),
            _ => "",
        });
    }

    private static void Collect(PdfDictionary node, List<(int, PdfDictionary)> ranges, HashSet<PdfDictionary> visited, int depth)
    {
        if (depth > 32 || !visited.Add(node)) return;
        if (node.GetArray(PdfName.Get("Nums")) is { } nums)
            for (int i = 0; i + 1 < nums.Count; i += 2)
                if (nums.Get(i) is PdfNumber key && nums.GetDictionary(i + 1) is { } label)
                    ranges.Add((key.IntValue, label));
        if (node.GetArray(PdfName.Kids) is { } kids)
            foreach (var kid in kids)
                if (kid.Resolve() is PdfDictionary child) Collect(child, ranges, visited, depth + 1);
    }

    // A..Z, then AA..ZZ, AAA.. (the letter repeated, ISO 32000-1 table 159).
    private static string Letters(int n)
    {
        if (n < 1) return "";
        return new string((char)('A' + (n - 1) % 26), (n - 1) / 26 + 1);
    }
}
