using System.Globalization;
using CydeVan.Fonts.TrueType;

namespace CydeVan.Text.Shaping;

/// <summary>
/// Shapes a line of text with an OpenType font: bidi levels, runs of one level and script, the
/// Indic shaper or the default GSUB features (with Arabic joining forms), then GPOS or the legacy
/// kern table, and finally the runs in visual order with their glyph positions.
/// </summary>
internal static class Shaper
{
    // Feature mask bits: bit 0 is carried by every glyph; the Arabic joining forms and the Indic
    // shaper's per-glyph features have a bit each (IndicShaper sets 16 to 1024 itself).
    private const uint Global = 1, Isol = 2, Fina = 4, Medi = 8, Init = 16;

    public static uint MaskOf(string feature) => feature switch
    {
        "isol" => Isol,
        "fina" => Fina,
        "medi" => Medi,
        "init" => Init,
        "rphf" => 32,
        "pref" => 64,
        "blwf" => 128,
        "abvf" => 256,
        "half" => 512,
        "pstf" => 1024,
        _ => Global,
    };

    /// <summary>
    /// Whether the text needs more than one glyph per character placed side by side: right-to-left
    /// or bidi control characters, combining marks, joiners, or a script with its own shaping.
    /// </summary>
    public static bool NeedsShaping(string text)
    {
        foreach (var rune in text.EnumerateRunes())
        {
            int cp = rune.Value;
            // Latin-1 and the Latin extensions need nothing.
            if (cp < 0x0300)
            {
                continue;
            }
            if (cp is 0x200C or 0x200D || UnicodeTables.IsMark(cp)
                || ScriptOf(cp) is UnicodeScript.Arabic or UnicodeScript.Hebrew || IsIndic(ScriptOf(cp)))
            {
                return true;
            }
            if (UnicodeTables.BidiClassOf(cp) is BidiClass.R or BidiClass.AL or BidiClass.AN
                or >= BidiClass.LRE and <= BidiClass.PDI)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The GDEF class of a glyph; without GDEF classes and with synthesize set, nonspacing marks
    /// are marks and everything else is a base.
    /// </summary>
    public static GlyphClass GlyphClassOf(OpenTypeLayout.Gdef? gdef, int gid, int codePoint, bool synthesize)
    {
        if (gdef is { HasGlyphClasses: true })
        {
            return gdef.ClassOf(gid);
        }
        if (!synthesize)
        {
            return GlyphClass.Unknown;
        }
        return codePoint is >= 0 and <= 0x10FFFF
            && CharUnicodeInfo.GetUnicodeCategory(codePoint) == UnicodeCategory.NonSpacingMark
            ? GlyphClass.Mark : GlyphClass.Base;
    }

    /// <summary>
    /// Shapes one line. Positions and the width are in font units; the runs come in visual order,
    /// each with its glyphs in visual order and x measured from the run's start.
    /// </summary>
    public static ShapedLine ShapeLine(TrueTypeFont font, string text, bool ligatures, bool kerning,
        int? paragraphLevel = null)
    {
        var cps = new List<int>(text.Length);
        var positions = new List<int>(text.Length + 1);
        for (int i = 0; i < text.Length; i += char.IsSurrogatePair(text, i) ? 2 : 1)
        {
            positions.Add(i);
            cps.Add(char.IsSurrogatePair(text, i) ? char.ConvertToUtf32(text[i], text[i + 1]) : text[i]);
        }
        int count = cps.Count;
        if (count == 0)
        {
            return new ShapedLine(text, 0, []);
        }
        int[] codePoints = [.. cps];
        byte[] levels = Bidi.Levels(codePoints, paragraphLevel);
        UnicodeScript[] scripts = ResolveScripts(codePoints);

        // Logical runs of one level and one script.
        var runs = new List<(int Start, int End)>();
        for (int i = 0, start = 0; i <= count; i++)
        {
            if (i == count || i > start && (levels[i] != levels[start] || scripts[i] != scripts[start]))
            {
                runs.Add((start, i));
                start = i;
            }
        }

        byte[] order = [.. runs.Select(r => levels[r.Start])];
        var shaped = new List<ShapedRun>(runs.Count);
        double x = 0;
        foreach (int r in Bidi.VisualOrder(order))
        {
            var (start, end) = runs[r];
            int logicalEnd = end < count ? positions[end] : text.Length;
            var (glyphs, width) = ShapeRun(font, codePoints, positions, start, end, scripts[start], (levels[start] & 1) != 0,
                ligatures, kerning);
            shaped.Add(new ShapedRun(levels[start], text[positions[start]..logicalEnd], positions[start], logicalEnd, x, glyphs));
            x += width;
        }
        return new ShapedLine(text, x, shaped);
    }

    private static (List<ShapedGlyph> Glyphs, double Width) ShapeRun(TrueTypeFont font, int[] cps, List<int> positions,
        int start, int end, UnicodeScript script, bool rightToLeft, bool ligatures, bool kerning)
    {
        OpenTypeLayout? gsub = font.Gsub;
        OpenTypeLayout? gpos = font.Gpos;
        OpenTypeLayout.Gdef? gdef = gsub?.GlyphDefinitions ?? gpos?.GlyphDefinitions;
        IndicShaper? indic = IsIndic(script) ? IndicShaper.For(font, script) : null;
        List<ShapingGlyph> buffer;
        string[] tags;
        if (indic != null)
        {
            buffer = indic.Shape(cps, positions, start, end, ligatures);
            tags = indic.GposTags;
        }
        else
        {
            tags = TagsOf(script);
            buffer = new List<ShapingGlyph>(end - start);
            for (int i = start; i < end; i++)
            {
                int cp = cps[i];
                int gid = font.GetGlyphId(cp);
                // Right to left, a mirrored character shows its counterpart's glyph (UAX #9 L4).
                if (rightToLeft && UnicodeTables.Mirror(cp) is var mirror && mirror != cp && font.GetGlyphId(mirror) is var mirrored and not 0)
                {
                    cp = mirror;
                    gid = mirrored;
                }
                buffer.Add(new ShapingGlyph
                {
                    Gid = gid, Cluster = positions[i], Source = positions[i], CodePoint = cp,
                    Class = GlyphClassOf(gdef, gid, cp, true), Mask = Global,
                });
            }
            if (gsub != null)
            {
                bool arabic = script == UnicodeScript.Arabic;
                if (arabic)
                {
                    SetJoiningForms(buffer);
                }
                var stages = new List<string[]> { new[] { "rvrn" } };
                stages.Add(arabic ? ["ccmp", "locl"] : ["ccmp", "locl", "rlig", "rclt", "calt", "clig", .. ligatures ? new[] { "liga" } : []]);
                if (arabic)
                {
                    stages.AddRange([["isol"], ["fina"], ["medi"], ["init"], ["rlig"], ["rclt", "calt"], ["mset"],
                        ["clig", .. ligatures ? new[] { "liga" } : []]]);
                }
                foreach (string[] stage in stages)
                {
                    foreach (var (lookup, feature) in gsub.CollectLookups(tags, null, new HashSet<string>(stage, StringComparer.Ordinal)))
                    {
                        gsub.Apply(buffer, lookup, MaskOf(feature));
                    }
                }
            }
        }

        // Joiners and other default ignorables that no lookup consumed are not drawn.
        buffer.RemoveAll(g => IsDefaultIgnorable(g.CodePoint) && !g.Ligated && !g.Substituted);
        foreach (ShapingGlyph g in buffer)
        {
            g.XAdvance = font.GetAdvanceWidth(g.Gid);
        }
        if (gpos != null)
        {
            var features = new HashSet<string>(StringComparer.Ordinal) { "curs", "dist", "abvm", "blwm", "mark", "mkmk" };
            if (kerning)
            {
                features.Add("kern");
            }
            foreach (var (lookup, _) in gpos.CollectLookups(tags, null, features))
            {
                // Indic scripts keep the advances of attached marks; elsewhere an attached mark takes no room.
                gpos.Apply(buffer, lookup, Global, false, indic != null);
            }
        }

        int n = buffer.Count;
        int[] visual = [.. Enumerable.Range(0, n).Select(i => rightToLeft ? n - 1 - i : i)];
        if (gpos == null && kerning)
        {
            // The legacy kern table pairs glyphs left to right, as they stand on the line.
            KerningTable kern = font.LegacyKerning;
            for (int k = 0; k + 1 < n && !kern.IsEmpty; k++)
            {
                buffer[visual[k]].XAdvance += kern.Get(buffer[visual[k]].Gid, buffer[visual[k + 1]].Gid);
            }
        }
        var pen = new double[n];
        double width = 0;
        foreach (int i in visual)
        {
            pen[i] = width;
            width += buffer[i].XAdvance;
        }
        // A mark attached to an earlier glyph is placed from where that glyph is drawn.
        var drawX = new double[n];
        var drawY = new double[n];
        for (int i = 0; i < n; i++)
        {
            ShapingGlyph g = buffer[i];
            bool attached = g.AttachTo >= 0 && g.AttachTo < i;
            drawX[i] = (attached ? drawX[g.AttachTo] : pen[i]) + g.XOffset;
            drawY[i] = (attached ? drawY[g.AttachTo] : 0) + g.YOffset;
        }
        var glyphs = visual.Select(i => new ShapedGlyph(buffer[i].Gid, drawX[i], drawY[i],
            buffer[i].Chars ?? (buffer[i].CodePoint > 0 ? char.ConvertFromUtf32(buffer[i].CodePoint) : ""))).ToList();
        return (glyphs, width);
    }

    // Arabic joining (ArabicShaping.txt): each joining letter takes its isolated, final, medial or
    // initial form from whether it joins the letters before and after it, transparent marks aside.
    private static void SetJoiningForms(List<ShapingGlyph> buffer)
    {
        char[] types = [.. buffer.Select(g => UnicodeTables.JoiningType(g.CodePoint))];
        for (int i = 0; i < buffer.Count; i++)
        {
            char type = types[i];
            if (type is 'U' or 'T')
            {
                continue;
            }
            int previous = i - 1, next = i + 1;
            while (previous >= 0 && types[previous] == 'T')
            {
                previous--;
            }
            while (next < buffer.Count && types[next] == 'T')
            {
                next++;
            }
            bool joinsPrevious = type is 'R' or 'D' or 'C' && previous >= 0 && types[previous] is 'L' or 'D' or 'C';
            bool joinsNext = type is 'L' or 'D' or 'C' && next < buffer.Count && types[next] is 'R' or 'D' or 'C';
            buffer[i].Mask |= joinsPrevious ? joinsNext ? Medi : Fina : joinsNext ? Init : Isol;
        }
    }

    private static bool IsDefaultIgnorable(int cp) => cp is 0x00AD or 0x034F or 0x061C or (>= 0x115F and <= 0x1160)
        or (>= 0x17B4 and <= 0x17B5) or (>= 0x180B and <= 0x180F) or (>= 0x200B and <= 0x200F) or (>= 0x202A and <= 0x202E)
        or (>= 0x2060 and <= 0x206F) or 0x3164 or (>= 0xFE00 and <= 0xFE0F) or 0xFEFF or 0xFFA0 or (>= 0xFFF0 and <= 0xFFF8)
        or (>= 0x1BCA0 and <= 0x1BCA3) or (>= 0x1D173 and <= 0x1D17A) or (>= 0xE0000 and <= 0xE0FFF);

    private static bool IsIndic(UnicodeScript script) => script is >= UnicodeScript.Devanagari and <= UnicodeScript.Malayalam;

    // OpenType script tags; the layout tables fall back to DFLT and latn by themselves.
    private static string[] TagsOf(UnicodeScript script) => script switch
    {
        UnicodeScript.Latin => ["latn"],
        UnicodeScript.Greek => ["grek"],
        UnicodeScript.Cyrillic => ["cyrl"],
        UnicodeScript.Hebrew => ["hebr"],
        UnicodeScript.Arabic => ["arab"],
        UnicodeScript.Devanagari => ["dev2", "deva"],
        UnicodeScript.Bengali => ["bng2", "beng"],
        UnicodeScript.Gurmukhi => ["gur2", "guru"],
        UnicodeScript.Gujarati => ["gjr2", "gujr"],
        UnicodeScript.Oriya => ["ory2", "orya"],
        UnicodeScript.Tamil => ["tml2", "taml"],
        UnicodeScript.Telugu => ["tel2", "telu"],
        UnicodeScript.Kannada => ["knd2", "knda"],
        UnicodeScript.Malayalam => ["mlm2", "mlym"],
        _ => [],
    };

    private static UnicodeScript ScriptOf(int cp) => cp switch
    {
        >= 0x0900 and <= 0x097F or >= 0xA8E0 and <= 0xA8FF => UnicodeScript.Devanagari,
        >= 0x0980 and <= 0x09FF => UnicodeScript.Bengali,
        >= 0x0A00 and <= 0x0A7F => UnicodeScript.Gurmukhi,
        >= 0x0A80 and <= 0x0AFF => UnicodeScript.Gujarati,
        >= 0x0B00 and <= 0x0B7F => UnicodeScript.Oriya,
        >= 0x0B80 and <= 0x0BFF => UnicodeScript.Tamil,
        >= 0x0C00 and <= 0x0C7F => UnicodeScript.Telugu,
        >= 0x0C80 and <= 0x0CFF => UnicodeScript.Kannada,
        >= 0x0D00 and <= 0x0D7F => UnicodeScript.Malayalam,
        >= 0x0590 and <= 0x05FF or >= 0xFB1D and <= 0xFB4F => UnicodeScript.Hebrew,
        >= 0x0600 and <= 0x06FF or >= 0x0750 and <= 0x077F or >= 0x0870 and <= 0x08FF or >= 0xFB50 and <= 0xFDFF
            or >= 0xFE70 and <= 0xFEFE => UnicodeScript.Arabic,
        >= 0x0370 and <= 0x03FF or >= 0x1F00 and <= 0x1FFF => UnicodeScript.Greek,
        >= 0x0400 and <= 0x052F or >= 0x1C80 and <= 0x1C8F or >= 0x2DE0 and <= 0x2DFF or >= 0xA640 and <= 0xA69F => UnicodeScript.Cyrillic,
        >= 'A' and <= 'Z' or >= 'a' and <= 'z' or 0xAA or 0xBA or >= 0xC0 and <= 0x24F and not (0xD7 or 0xF7)
            or >= 0x250 and <= 0x2AF or >= 0x1E00 and <= 0x1EFF or >= 0x2C60 and <= 0x2C7F or >= 0xA720 and <= 0xA7FF
            or >= 0xFB00 and <= 0xFB06 or >= 0xFF21 and <= 0xFF3A or >= 0xFF41 and <= 0xFF5A => UnicodeScript.Latin,
        _ when UnicodeTables.IsMark(cp) => UnicodeScript.Inherited,
        _ when cp <= 0x10FFFF && char.IsLetter(char.ConvertFromUtf32(cp), 0) => UnicodeScript.Unknown,
        _ => UnicodeScript.Common,
    };

    // Common and inherited characters take the script before them, or at the start the first one after.
    private static UnicodeScript[] ResolveScripts(int[] cps)
    {
        var scripts = new UnicodeScript[cps.Length];
        UnicodeScript current = UnicodeScript.Common;
        for (int i = 0; i < cps.Length; i++)
        {
            UnicodeScript script = cps[i] is >= 0xD800 and <= 0xDFFF ? UnicodeScript.Common : ScriptOf(cps[i]);
            if (script is not (UnicodeScript.Common or UnicodeScript.Inherited))
            {
                if (current is UnicodeScript.Common)
                {
                    Array.Fill(scripts, script, 0, i);
                }
                current = script;
            }
            scripts[i] = current;
        }
        return scripts;
    }
}
