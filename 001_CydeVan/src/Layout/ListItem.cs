namespace CydeVan.Layout;

/// <summary>One entry of a list: block-level content with an optional label.</summary>
public sealed class ListItem
{
    private readonly List<LayoutElement> _content = [];

    public IReadOnlyList<LayoutElement> Content => _content;

    public string? Label { get; set; }

    /// <summary>
    /// Returns the item itself so adds can be chained.
    /// </summary>
    public ListItem Add(LayoutElement element)
    {
        _content.Add(element);
        return this;
    }
}
