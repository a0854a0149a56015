using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace PdfStudioPro;

/// <summary>
/// A font family of the catalogue with the font files of its four styles.
/// </summary>
internal sealed partial record TextFace(string Family,
    string Regular, string Bold, string Italic, string BoldItalic)
{
    static readonly string FontsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
    static readonly Lazy<TextFace[]> Catalogue = new(Discover);
    static readonly ConcurrentDictionary<string, HashSet<int>> FontCoverage = new(StringComparer.OrdinalIgnoreCase);
    internal static TextFace[] All => Catalogue.Value;

    /// <summary>PDF font name of the face for the given emphasis; catalogue faces are prefixed
    /// "RGFont:".</summary>
    internal string PdfName(bool bold, bool italic = false)
        => "RGFont:" + (bold ? (italic ? BoldItalic : Bold) : (italic ? Italic : Regular));

    internal static string InstalledFontPath(string name) => Path.Combine(FontsFolder, name + ".ttf");

    /// <summary>The installed TrueType families, Arial first (the default face), then by name; a
    /// style a family lacks uses its nearest installed style.</summary>
    static TextFace[] Discover()
    {
        var styles = new List<(string Family, bool Bold, bool Italic, string File)>();
        if (Directory.Exists(FontsFolder))
            foreach (string file in Directory.EnumerateFiles(FontsFolder, "*.ttf"))
            {
                try
                {
                    // The Win32 family groups at most the four styles a PDF face needs.
                    var glyphs = new GlyphTypeface(new Uri(file, UriKind.Absolute));
                    string? family = glyphs.Win32FamilyNames.TryGetValue(CultureInfo.GetCultureInfo("en-US"), out var english)
                        ? english : glyphs.Win32FamilyNames.Values.FirstOrDefault();
                    if (!string.IsNullOrWhiteSpace(family))
                        styles.Add((family, glyphs.Weight.ToOpenTypeWeight() >= 600, glyphs.Style != FontStyles.Normal, file));
                }
                catch (Exception failure) when (failure is IOException or ArgumentException or FormatException
                    or InvalidOperationException or NotSupportedException or UnauthorizedAccessException) { }
            }
        string? Find(IEnumerable<(string Family, bool Bold, bool Italic, string File)> family, bool bold, bool italic) =>
            family.FirstOrDefault(style => style.Bold == bold && style.Italic == italic).File;
        return styles.GroupBy(style => style.Family, StringComparer.OrdinalIgnoreCase)
            .Select(family =>
            {
                string regular = Find(family, false, false) ?? family.First().File;
                return new TextFace(family.Key, regular, Find(family, true, false) ?? regular, Find(family, false, true) ?? regular,
                    Find(family, true, true) ?? Find(family, true, false) ?? Find(family, false, true) ?? regular);
            })
            .OrderBy(face => face.Family.Equals("Arial", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(face => face.Family, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>Index of the catalogue entry for a family string: subset prefixes are stripped,
    /// standard PDF names map to their Windows equivalents, otherwise the longest matching family
    /// prefix wins; -1 when nothing matches.</summary>
    internal static int Match(string family)
    {
        // Subset fonts carry a six-capital tag such as ABCDEF+, which must go before any name
        // comparison or no family would match.
        family = Regex.Replace(family, @"^[A-Z]{6}\+", "");
        string normalized = family.Replace(" ", "", StringComparison.OrdinalIgnoreCase);
        string alias = normalized.StartsWith("Helvetica", StringComparison.OrdinalIgnoreCase) ? "Arial"
            : normalized.StartsWith("Times", StringComparison.OrdinalIgnoreCase) ? "Times New Roman"
            : normalized.StartsWith("Courier", StringComparison.OrdinalIgnoreCase) ? "Courier New"
            : family;
        int exact = Array.FindIndex(All, face => face.Family.Equals(alias, StringComparison.OrdinalIgnoreCase));
        if (exact >= 0) return exact;
        // Longest families are tried first, so a name starting with "Arial Narrow" takes that
        // entry rather than plain "Arial"; with no match FirstOrDefault yields -1.
        return Enumerable.Range(0, All.Length).OrderByDescending(index => All[index].Family.Length)
            .FirstOrDefault(index => normalized.StartsWith(
                All[index].Family.Replace(" ", ""), StringComparison.OrdinalIgnoreCase), -1);
    }

    /// <summary>Detects bold and italic from a font name or family; trailing suffixes such as
    /// MT, PS, Std or Pro are allowed, as in MinionPro-BoldIt or Arial-Bold-MT.</summary>
    internal static (bool Bold, bool Italic) ReadEmphasis(string name, string family)
    {
        // Lowercasing and dropping punctuation lets "Arial-Bold-MT" and "Arial Bold MT" both
        // reduce to "arialboldmt" before the end-anchored patterns run.
        static string Normalize(string value) => new(value.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
        string[] values = [Normalize(name), Normalize(family)];
        bool bold = values.Any(value => Regex.IsMatch(value,
            @"(?:bold|black|heavy|demi|bd)(?:italic|oblique|it)?(?:mt|ps|std|pro)*$",
            RegexOptions.CultureInvariant));
        // The bare "it" suffix also counts, so "MinionPro-BoldIt" reports both bold and italic.
        bool italic = values.Any(value => Regex.IsMatch(value,
            @"(?:italic|oblique|slanted|it)(?:mt|ps|std|pro)*$",
            RegexOptions.CultureInvariant));
        return (bold, italic);
    }

    /// <summary>
    /// Returns the preferred font when it covers every character, otherwise the first catalogue
    /// face for the emphasis that does, trying Segoe UI, then Arial, then the rest; throws when
    /// none can.
    /// </summary>
    internal static string FontForText(string preferred, string[] text, bool bold = false, bool italic = false)
    {
        var characters = text.SelectMany(line => line.EnumerateRunes().Select(rune => rune.Value))
            .Distinct().ToArray();
        bool Supports(string font)
        {
            string file = ResolveFontFile(font);
            // Coverage is cached per file path without case sensitivity; a file that cannot be
            // read caches an empty set, so it never passes for non-empty text and is not reopened.
            var available = FontCoverage.GetOrAdd(file, static file =>
            {
                try { return new GlyphTypeface(new Uri(file, UriKind.Absolute))
                    .CharacterToGlyphMap.Keys.ToHashSet(); }
                catch (Exception failure) when (
                    failure is IOException or ArgumentException
                        or InvalidOperationException or NotSupportedException) { return []; }
            });
            // An empty text has no characters, so any font is accepted.
            return characters.All(available.Contains);
        }
        if (Supports(preferred)) return preferred;

        // OrderBy is stable, so faces other than Segoe UI and Arial keep their catalogue order.
        foreach (var face in All.OrderBy(face => face.Family == "Segoe UI" ? 0
                     : face.Family == "Arial" ? 1 : 2))
        {
            string candidate = face.PdfName(bold, italic);
            if (Supports(candidate)) return candidate;
        }
        throw new InvalidOperationException(UiText.Get(
            "Nessun carattere installato può riprodurre tutti i simboli del testo."));
    }

    internal static string ResolveFontFile(string font)
    {
        if (font.StartsWith("RGFont:", StringComparison.Ordinal))
        {
            string faceName = font["RGFont:".Length..];
            // Only font files listed in the catalogue resolve; the catalogue holds their full
            // paths, so the name is returned as it is.
            if (All.Any(face => faceName == face.Regular || faceName == face.Bold
                || faceName == face.Italic || faceName == face.BoldItalic)) return faceName;
            throw new ArgumentException(UiText.Get("Carattere non disponibile."));
        }
        // Non-catalogue names fall back to times, cour or arial, with "bd" added for Bold; italic
        // is ignored here.
        string family = font.StartsWith("Times", StringComparison.Ordinal) ? "times"
            : font.StartsWith("Courier", StringComparison.Ordinal) ? "cour" : "arial";
        return Path.Combine(FontsFolder, family + (font.Contains("Bold", StringComparison.Ordinal)
                                                       ? "bd" : "") + ".ttf");
    }
}
