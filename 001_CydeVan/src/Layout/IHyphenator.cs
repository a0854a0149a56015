namespace CydeVan.Layout;

/// <summary>Finds the places where a word may be hyphenated.</summary>
public interface IHyphenator
{
    /// <summary>Break points as letter counts from the start of the word.</summary>
    IReadOnlyList<int> GetBreakPoints(string word);
}
