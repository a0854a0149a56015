using System.Text;

namespace CydeVan.Layout;

/// <summary>
/// A Liang-style hyphenator driven by a TeX pattern file. Patterns carry digits encoding where the
/// inter-letter points are permitted; the highest digit at a point wins across overlapping patterns,
/// which is what makes the algorithm effective. Parsing is independent of any language: feed it the
/// contents of e.g. <c>hyph-en-us.tex</c> at runtime, or call <see cref="FromTex"/> with its text.
/// </summary>
public sealed class PatternHyphenator : IHyphenator
{
    /// <summary>
    /// Keyed by the pattern's letters with digits removed; a later pattern with the same letters
    /// replaces the earlier one's levels.
    /// </summary>
    private readonly Dictionary<string, byte[]> _patterns = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int[]> _exceptions = new(StringComparer.Ordinal);
    private readonly int _maxPatternLength;

    /// <param name="patterns">Pattern entries, e.g. <c>hy3ph</c>, <c>1na</c>.</param>
    /// <param name="exceptions">
    /// Whole-word exceptions with explicit break points, e.g. <c>hy-phen-ation</c> or
    /// <c>as-so-ciate</c> (the rules deliberately handle a few words wrongly, as TeX does).
    /// </param>
    /// <param name="leftMin">Minimum characters kept before a break.</param>
    /// <param name="rightMin">Minimum characters kept after a break.</param>
    public PatternHyphenator(IEnumerable<string> patterns, IEnumerable<string>? exceptions = null,
        int leftMin = 2, int rightMin = 2)
    {
        LeftMin = leftMin;
        RightMin = rightMin;

        foreach (var raw in patterns)
        {
            var pattern = raw.Trim();
            if (pattern.Length == 0) continue;

            var letters = new StringBuilder();
            // Levels hold one slot per gap around the letters, so a pattern of n letters carries
            // n+1 levels; a digit sets the slot before the next letter.
            var levels = new List<byte> { 0 };  // TeX numbers every possible point
            foreach (var c in pattern)
            {
                if (char.IsAsciiDigit(c))
                {
                    // Only the last digit before a letter counts, so a multi-digit run keeps its
                    // final digit.
                    levels[^1] = (byte)(c - '0');
                    continue;
                }
                letters.Append(char.ToLowerInvariant(c));
                levels.Add(0);
            }

            var key = letters.ToString();
            _patterns[key] = levels.ToArray();
            // Bounds the substring lengths tried per position in GetBreakPoints.
            _maxPatternLength = Math.Max(_maxPatternLength, key.Length);
        }

        foreach (var raw in exceptions ?? [])
        {
            var word = raw.Trim();
            if (word.Length == 0) continue;

            // Position of each hyphen counts the letters preceding it (a US break after "hy" is 2).
            var breaks = new List<int>();
            var letters = 0;
            foreach (var c in word)
            {
                // Consecutive or leading hyphens each add an entry; nothing here removes
                // duplicates or checks LeftMin/RightMin.
                if (c == '-') breaks.Add(letters);
                else letters++;
            }
            // Exceptions are matched case-insensitively against the lowered word, and their break
            // points skip the pattern search.
            _exceptions[word.Replace("-", "").ToLowerInvariant()] = breaks.ToArray();
        }
    }

    public int LeftMin { get; }
    public int RightMin { get; }

    /// <summary>Builds a hyphenator from TeX source (the <c>\patterns{...}</c> / <c>\hyphenation{...}</c> blocks).</summary>
    public static PatternHyphenator FromTex(string tex, int leftMin = 2, int rightMin = 2)
    {
        // Strip TeX comments first so commented-out patterns don't leak into the word lists.
        var lines = string.Join('\n',
            tex.Split('\n').Select(line =>
            {
                // Cuts at the first '%' on the line, whether or not it is escaped.
                var comment = line.IndexOf('%');
                return comment < 0 ? line : line[..comment];
            }));

        return new PatternHyphenator(Block(lines, @"\patterns"), Block(lines, @"\hyphenation"),
            leftMin, rightMin);
    }

    private static IEnumerable<string> Block(string text, string command)
    {
        // Only the first block of each command is read; a second \patterns block is ignored.
        var start = text.IndexOf(command + "{", StringComparison.Ordinal);
        if (start < 0) return [];
        start += command.Length + 1;
        // The block ends at the first '}' with no nesting; with no closing brace it runs to the
        // end of the text.
        var end = text.IndexOf('}', start);
        if (end < 0) end = text.Length;
        return text[start..end].Split([' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Break points as letter counts from the start of the word ("hy-phen" → break after 2).</summary>
    public IReadOnlyList<int> GetBreakPoints(string word)
    {
        // Words too short to leave LeftMin and RightMin letters on both sides never break.
        if (word.Length < LeftMin + RightMin)
            return [];

        var lower = word.ToLowerInvariant();
        if (_exceptions.TryGetValue(lower, out var fixedBreaks))
            return fixedBreaks;

        // Dots mark the word boundary so anchored patterns (".pre") can match.
        var work = $".{lower}.";
        // One slot more than the dotted word, matching the n+1 levels a pattern of n characters
        // carries.
        var levels = new byte[work.Length + 1];

        for (var i = 0; i < work.Length; i++)
            for (var length = 1; length <= _maxPatternLength && i + length <= work.Length; length++)
                if (_patterns.TryGetValue(work.Substring(i, length), out var pattern))
                    for (var j = 0; j < pattern.Length; j++)
                        if (pattern[j] > levels[i + j])
                            levels[i + j] = pattern[j];

        // Points are numbered between letters: "." counts as one letter, so a break between
        // letters n and n+1 of the word sits at point n+1; odd levels allow the break.
        var breaks = new List<int>();
        // Example: "hyphen" (6 letters) with LeftMin 2 and RightMin 2 checks points 2 to 4 only.
        for (var point = LeftMin; point <= word.Length - RightMin; point++)
            if (levels[point + 1] % 2 == 1)
                breaks.Add(point);

        return breaks;
    }
}
